using System.ComponentModel.DataAnnotations;

namespace BranoLin.Client.Domain;

/// <summary>The JWKS of one Crew.Auth issuer, as last fetched.</summary>
public class CrewAuthKeySet
{
    [Key]
    public string Issuer { get; set; }
    public string Jwks { get; set; }
}
