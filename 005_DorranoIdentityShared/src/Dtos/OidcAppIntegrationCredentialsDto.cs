/*
 * Carries an OIDC client id and secret tied to a config Guid; all three are required.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dorrano.Identity.Shared.Dtos;

public record OidcAppIntegrationCredentialsDto
{
    public required Guid ConfigId { get; set; }

    public required string ClientId { get; set; }

    public required string ClientSecret { get; set; }
};
