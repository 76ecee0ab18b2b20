/*
 * Immutable record for a named carrier with required low, normal and high integer prices.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxdeTec.Ship.Worker.Service.Entities.Mail;

public record PermissionCarrierEntity
{
  public required string Name { get; init; }

  public required int LowPrice { get; init; }

  public required int NormalPrice { get; init; }

  public required int HighPrice { get; init; }
}
