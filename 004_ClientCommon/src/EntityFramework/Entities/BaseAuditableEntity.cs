namespace Client.Common.EntityFramework.Entities;

/// <summary>
/// Basic properties that are present on every <see cref="Db"/>
///  record. Can be also used to track last deleted, last updated and the date of creation.
/// </summary>
public abstract class BaseAuditableEntity
{
    /// <summary>
    /// Shared key and audit timestamps for every repository entity; a null DeletedAt marks a record
    /// that has not been deleted.
    /// </summary>
    public Guid Id { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset LastUpdatedAt { get; set; }

    public DateTimeOffset? DeletedAt { get; set; }
}
