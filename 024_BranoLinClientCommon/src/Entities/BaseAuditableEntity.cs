/*
 * Base entity with an id, creation and last-update times, and an optional deletion time.
 */
namespace BranoLin.Client.Common.Entities;

public class BaseAuditableEntity
{
   public Guid Id { get; set; }
   public DateTimeOffset CreatedAt { get; set; }
   public DateTimeOffset LastUpdatedAt { get; set; }
   public DateTimeOffset? DeletedAt { get; set; } 
}
