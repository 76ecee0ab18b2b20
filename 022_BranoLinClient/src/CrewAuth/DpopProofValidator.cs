/*
 * Validates a DPoP proof from the request's single DPoP header and returns either null or a reason
 * for the first check that fails. It takes the public key from the proof's own jwk header and
 * checks that the proof is an ES256-signed dpop+jwt. It then compares that key's thumbprint with
 * the jkt the caller expects and matches htm and htu against the request. Last, it checks that iat
 * is within the allowed age and records the jti so the same proof is accepted only once while this
 * validator instance lives.
 */
using BranoLin.Client.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace BranoLin.Client.CrewAuth;

/// <summary>
/// Does the work of reading and validating the DPoP proof by checking its <c>jwk</c> and the signature made with it.
/// </summary>
public class DpopProofValidator
{
	public const string HeaderName = "DPoP";
	public const string InvalidDpopProof = "invalid_dpop_proof";

	/// <summary>The ids of the proofs that have been used.</summary>
	private readonly MemoryCache _usedJtis = new(new MemoryCacheOptions());

	private readonly IOptions<CrewAuthOptions> options;

	private static readonly JsonWebTokenHandler Handler = new() { MapInboundClaims = false };

	public DpopProofValidator(IOptions<CrewAuthOptions> options)
	{
		this.options = options;
	}

	/// <summary>The reason the proof is not accepted, or <see langword="null"/> if it is accepted.</summary>
	public async Task<string?> ValidateAsync(HttpRequest request, string expectedJkt)
	{
		// A missing header (count 0) and a repeated header (count 2 or more) are both rejected
		// before any parsing.
		if (request.Headers[HeaderName].Count != 1)
			return "Exactly one DPoP proof is required.";

		JsonWebToken? proof = null;
		JsonWebKey? key = null;
		try
		{
			// A malformed token or jwk makes these calls throw, and the exception is swallowed, so
			// proof or key stays null and the check below reports it.
			proof = Handler.ReadJsonWebToken(request.Headers[HeaderName][0]);
			if (proof.TryGetHeaderValue("jwk", out System.Text.Json.JsonElement jwk) && jwk.ValueKind == System.Text.Json.JsonValueKind.Object)
				key = new JsonWebKey(jwk.GetRawText());
		}
		catch (Exception ex) when (ex is ArgumentException or SecurityTokenException)
		{
		}

		if (proof is null || key is null)
			return "The DPoP proof is not a valid JWT with a jwk header.";

		// The signature is checked against the key carried inside the proof, which only shows the
		// sender holds that key. The link to the token comes from the thumbprint check after this.
		// Lifetime is off because DPoP proofs carry iat rather than exp, and the age check is done
		// by hand further down.
		var result = await Handler.ValidateTokenAsync(proof, new TokenValidationParameters
		{
			IssuerSigningKey = key,
			ValidAlgorithms = ["ES256"],
			ValidTypes = ["dpop+jwt"],
			ValidateIssuer = false,
			ValidateAudience = false,
			ValidateLifetime = false,
			RequireExpirationTime = false,
		});
		if (!result.IsValid)
			return result.Exception is SecurityTokenInvalidTypeException
				? "The DPoP proof has the wrong typ."
				: "The DPoP proof's signature is invalid or it is not signed with ES256.";

		// The thumbprint of the embedded key is base64url-encoded and must equal the jkt exactly,
		// with an ordinal string comparison.
		if (Base64UrlEncoder.Encode(key.ComputeJwkThumbprint()) != expectedJkt)
			return "The DPoP proof is not signed by the key the token is bound to.";

		if (!proof.TryGetPayloadValue("htm", out string? method) || method != request.Method)
			return "The DPoP proof's htm does not match the request.";

		// The URL is built without the query string, and GetLeftPart(Path) also drops the query
		// and fragment from the claimed htu, so only scheme, host, port and path are compared.
		var actualUrl = new Uri(UriHelper.BuildAbsolute(request.Scheme, request.Host, request.PathBase, request.Path));
		if (!proof.TryGetPayloadValue("htu", out string? htu) || !Uri.TryCreate(htu, UriKind.Absolute, out var claimedUrl)
			|| claimedUrl.GetLeftPart(UriPartial.Path) != actualUrl.GetLeftPart(UriPartial.Path))
			return "The DPoP proof's htu does not match the request.";

		var settings = options.Value;
		var now = DateTimeOffset.UtcNow;
		if (!proof.TryGetPayloadValue("iat", out long issuedAt))
			return "The DPoP proof has no iat.";
		var issued = DateTimeOffset.FromUnixTimeSeconds(issuedAt);
		// For example, with a ClockSkew of 1 minute and a DpopProofMaxAge of 5 minutes, an iat is
		// accepted only between now minus 6 minutes and now plus 1 minute.
		if (issued > now + settings.ClockSkew)
			return "The DPoP proof was issued in the future.";
		if (issued < now - settings.DpopProofMaxAge - settings.ClockSkew)
			return "The DPoP proof is too old.";

		if (!proof.TryGetPayloadValue("jti", out string? jti) || string.IsNullOrEmpty(jti))
			return "The DPoP proof has no jti.";
		// The key includes the jkt so that equal jti values from different keys don't collide. The
		// entry expires when the proof would fail the age check anyway. It is consumed only after
		// every other check has passed.
		if (!TryConsume($"{expectedJkt}:{jti}", issued + settings.DpopProofMaxAge + settings.ClockSkew))
			return "The DPoP proof has already been used.";

		return null;
	}

	/// <summary>Remember that the id has been used. <see langword="false"/> if it already was.</summary>
	private bool TryConsume(string key, DateTimeOffset forgetAt)
	{
		// The lock makes the lookup and the insert one step, so two concurrent requests carrying
		// the same proof cannot both pass.
		lock (_usedJtis)
		{
			if (_usedJtis.TryGetValue(key, out _))
				return false;
			_usedJtis.Set(key, true, forgetAt);
			return true;
		}
	}
}
