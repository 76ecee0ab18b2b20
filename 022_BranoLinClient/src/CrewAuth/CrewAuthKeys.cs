using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BranoLin.Client.Data;
using BranoLin.Client.Domain;
using Microsoft.IdentityModel.Tokens;

namespace BranoLin.Client.CrewAuth;

/// <summary>
/// The signing keys of Crew.Auth's instances, stored in the database and fetched from Crew.Auth.
/// </summary>
public sealed class CrewAuthKeys
{
	public const string HttpClientName = "CrewAuth";

	private readonly CrewAuthEnvironment environment;
	private readonly IHttpClientFactory httpClientFactory;
	private readonly ApplicationDbContext db;

	public CrewAuthKeys(CrewAuthEnvironment environment, IHttpClientFactory httpClientFactory, ApplicationDbContext db)
	{
		this.environment = environment;
		this.httpClientFactory = httpClientFactory;
		this.db = db;
	}

	/// <summary>The stored keys of a Crew.Auth instance, or <see langword="null"/> if they have not been fetched yet.</summary>
	public async Task<JsonWebKeySet?> GetAsync(string issuer, CancellationToken cancellationToken = default)
	{
		var stored = await db.CrewAuthKeySets.FindAsync([issuer], cancellationToken);
		return stored is null ? null : new JsonWebKeySet(stored.Jwks);
	}

	/// <summary>Fetches the keys of this Access instance's Crew.Auth from Crew.Auth and stores them.</summary>
	public async Task RefreshAsync(CancellationToken cancellationToken = default)
	{
		// Only the issuer of the current platform is refreshed; key sets stored for other issuers
		// are left as they are.
		var issuer = await environment.GetIssuerAsync()
			?? throw new InvalidOperationException("The link client's platform has no known Crew.Auth issuer.");

		var http = httpClientFactory.CreateClient(HttpClientName);
		// The keys are located through the issuer's discovery document rather than a fixed path,
		// so a moved jwks_uri is followed.
		var discovery = await http.GetFromJsonAsync<Discovery>(issuer + "/.well-known/openid-configuration", cancellationToken);
		// A discovery document without jwks_uri fails here, before anything is stored.
		var jwks = await http.GetStringAsync(discovery!.JwksUri, cancellationToken);
		// Validate the payload that is stored before we store it.
		_ = new JsonWebKeySet(jwks);

		// One row per issuer: an existing row is overwritten, so the previous keys stop being
		// accepted once this save succeeds.
		var stored = await db.CrewAuthKeySets.FindAsync([issuer], cancellationToken);
		if (stored is null)
			db.CrewAuthKeySets.Add(new CrewAuthKeySet { Issuer = issuer, Jwks = jwks });
		else
			stored.Jwks = jwks;
		await db.SaveChangesAsync(cancellationToken);
	}

	private sealed record Discovery([property: JsonPropertyName("jwks_uri")] string JwksUri);
}
