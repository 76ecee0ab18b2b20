/*
 * SAML settings for an integration: audience URI, single sign-on URI and name-id format, all
 * required.
 */
namespace Dorrano.Identity.Shared.Dtos;

#region

using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

#endregion

[SuppressMessage("Style", "IDE0079:Remove unnecessary suppression")]
[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
public record SamlBasicInfoDto
{
    public required string AudienceUri { get; set; }

    public required string SingleSignOnUri { get; set; }

    /// <summary>
    /// JSON carries the enum member's name as text rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required SamlNameIdFormat NameIdFormat { get; set; }
}
