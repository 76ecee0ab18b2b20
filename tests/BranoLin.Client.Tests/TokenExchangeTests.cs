/*
 * Tests the token-exchange grant end to end for the workspace-native client. The test publishes a
 * new RSA key as the issuer's JWKS and runs RefreshCrewAuthKeysJob so the server holds that key.
 * It asks the Ship API over gRPC for the ship id that forms the token audience. It then builds
 * subject tokens bound by thumbprint to a P-256 DPoP key. Exchange posts a subject token with a
 * proof from Proof, and Introspect checks the access token as the shipapi client. A replayed
 * subject token and a proof from another key must both be refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Grpc.Net.Client;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace BranoLin.Client.Tests;

/// <summary>
/// Token exchange for workspace-native: a Crew.Auth token signed with a key made here, whose JWKS the
/// cloud stand-in serves as the issuer's, bound to a DPoP key.
/// </summary>
[Collection("identity provider")]
public class TokenExchangeTests(IdentityProviderFixture fx)
{
    /// <summary>
    /// With default times off, each token carries only the times set explicitly: the subject token
    /// sets iat and exp, and the proof sets only an iat claim.
    /// </summary>
    private static readonly JsonWebTokenHandler Handler = new() { SetDefaultTimesOnTokenCreation = false };

    [Fact]
    public async Task A_Crew_Auth_token_with_a_DPoP_proof_is_exchanged_once_and_a_bad_proof_is_refused()
    {
        using var rsa = RSA.Create(2048);
        // The signing key keeps the private part, while the JWKS is made from a public-only copy
        // with the same key id, so the token's kid points at the published key.
        var signingKey = new RsaSecurityKey(rsa) { KeyId = "crew-key" };
        var publicJwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(new RsaSecurityKey(rsa.ExportParameters(false)) { KeyId = "crew-key" });
        var jwks = JsonSerializer.Serialize(new { keys = new[] { new { kty = "RSA", kid = publicJwk.Kid, n = publicJwk.N, e = publicJwk.E, alg = "RS256", use = "sig" } } });
        (await fx.Cloud.PutAsync("stub/crewauth/jwks", new StringContent(jwks))).EnsureSuccessStatusCode();
        // The job runs after the JWKS is put, so the key it stores is this one and the subject
        // tokens below can be verified against it.
        await fx.RunJob("RefreshCrewAuthKeysJob");

        using var channel = GrpcChannel.ForAddress(fx.ShipApiGrpcUrl);
        // This id is used below to form the subject token's audience.
        var shipId = (await new IxdeTec.Client.Ship.Ship.ShipClient(channel).GetShipInfoAsync(new Google.Protobuf.WellKnownTypes.Empty())).Id;

        using var dpopKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // jkt is the base64url SHA-256 JWK thumbprint of the DPoP public key. It goes into the
        // token's cnf claim and is expected back from introspection as dpop_jkt.
        var jkt = Base64UrlEncoder.Encode(JsonWebKeyConverter.ConvertFromECDsaSecurityKey(new ECDsaSecurityKey(dpopKey)).ComputeJwkThumbprint());
        // A local function, so every call makes a new token with a fresh jti and times; the
        // bad-proof case needs a new one because the first is already spent.
        string SubjectToken() => Handler.CreateToken(new SecurityTokenDescriptor
        {
            TokenType = "exchange+jwt",
            Issuer = fx.CloudUrl + "crewauth",
            Audience = "urn:garrato:vessel:" + shipId,
            IssuedAt = DateTime.UtcNow,
            Expires = DateTime.UtcNow.AddMinutes(5),
            Claims = new Dictionary<string, object>
            {
                ["sub"] = "7000000003",
                ["client_id"] = "workspace-native",
                ["jti"] = Guid.NewGuid().ToString(),
                ["cnf"] = new Dictionary<string, object> { ["jkt"] = jkt },
            },
            SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256),
        });

        var subjectToken = SubjectToken();
        var exchanged = await Exchange(subjectToken, Proof(dpopKey));
        var tokens = await exchanged.Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal(HttpStatusCode.OK, exchanged.StatusCode);

        // The access token stands for the Crew.Auth token's account and is bound to the DPoP key.
        var introspection = await Introspect((string)tokens!["access_token"]);
        // Introspection runs as the shipapi client, so active, sub and dpop_jkt are read from the
        // server's record of the issued token.
        Assert.True((bool)introspection["active"]);
        Assert.Equal("7000000003", (string)introspection["sub"]);
        Assert.Equal(jkt, (string)introspection["dpop_jkt"]);

        // The same Crew.Auth token is spent; a proof signed by another key is refused.
        var replayed = await Exchange(subjectToken, Proof(dpopKey));
        Assert.Equal(HttpStatusCode.BadRequest, replayed.StatusCode);
        Assert.Contains("already been used", await replayed.Content.ReadAsStringAsync());
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A fresh subject token is used here, so the refusal can come only from the proof signed
        // by another key and not from a replay.
        var badProof = await Exchange(SubjectToken(), Proof(otherKey));
        Assert.Equal(HttpStatusCode.BadRequest, badProof.StatusCode);
        Assert.Contains("invalid_dpop_proof", await badProof.Content.ReadAsStringAsync());
    }

    private string Proof(ECDsa key)
    {
        // Only the public point is exported; its x and y coordinates form the jwk header that the
        // proof's signature is checked against.
        var parameters = key.ExportParameters(false);
        // htm and htu name the request the proof is for, a POST to the fixture's token endpoint,
        // and jti makes every proof unique.
        return Handler.CreateToken(new SecurityTokenDescriptor
        {
            TokenType = "dpop+jwt",
            AdditionalHeaderClaims = new Dictionary<string, object>
            {
                ["jwk"] = new Dictionary<string, object>
                {
                    ["kty"] = "EC", ["crv"] = "P-256",
                    ["x"] = Base64UrlEncoder.Encode(parameters.Q.X), ["y"] = Base64UrlEncoder.Encode(parameters.Q.Y),
                },
            },
            Claims = new Dictionary<string, object>
            {
                ["htm"] = "POST",
                ["htu"] = fx.Url + "connect/token",
                ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["jti"] = Guid.NewGuid().ToString(),
            },
            SigningCredentials = new SigningCredentials(new ECDsaSecurityKey(key), SecurityAlgorithms.EcdsaSha256),
        });
    }

    private async Task<HttpResponseMessage> Exchange(string subjectToken, string proof)
    {
        // A new client per call shares no cookies or default headers between exchanges.
        using var http = new HttpClient { BaseAddress = new Uri(fx.Url) };
        var request = new HttpRequestMessage(HttpMethod.Post, "connect/token")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:token-exchange",
                ["client_id"] = "workspace-native",
                ["subject_token"] = subjectToken,
                ["subject_token_type"] = "urn:ietf:params:oauth:token-type:jwt",
                ["scope"] = "email profile api mail",
            }),
        };
        // The proof travels in the DPoP header, apart from the form body that carries the subject
        // token.
        request.Headers.Add("DPoP", proof);
        return await http.SendAsync(request);
    }

    /// <summary>Introspection as the Ship API does it, with the shipapi client's secret.</summary>
    private async Task<JsonObject> Introspect(string token)
    {
        using var http = new HttpClient { BaseAddress = new Uri(fx.Url) };
        // The shipapi client secret is read on each call from the ship database's configuration
        // table through ShipDatabase.ConfigValue.
        var response = await http.PostAsync("connect/introspect", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["token"] = token, ["client_id"] = "shipapi", ["client_secret"] = await ShipDatabase.ConfigValue("SHIPAPI_CLIENT_SECRET"),
        }));
        // The body is parsed whatever the status code, so a failed call shows up as missing or
        // false fields in the caller's asserts.
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }
}
