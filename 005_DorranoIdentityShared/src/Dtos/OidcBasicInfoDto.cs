/*
 * OIDC client details. Grant types and sign-in redirect URLs are required arrays, while the client
 * id and sign-out URLs may be null.
 */
namespace Dorrano.Identity.Shared.Dtos;

#region

using System.Diagnostics.CodeAnalysis;

#endregion

[SuppressMessage("Style", "IDE0079:Remove unnecessary suppression")]
[SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
public record OidcBasicInfoDto
{
    public Guid? ClientId { get; set; }

    /// <summary>
    /// Required means only that the array is present. It may still be empty, and no attribute here
    /// checks its entries.
    /// </summary>
    public required string[] GrantTypes { get; set; }

    public required string[] SignInRedirectUrls { get; set; }

    public string[]? SignOutRedirectUrls { get; set; }
}
