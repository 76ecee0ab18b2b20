/*
 * An OpenIddict server handler for token-exchange requests at the token endpoint that replaces the
 * built-in subject token validation. It gets the vessel's Crew.Auth issuer from
 * CrewAuthEnvironment, that issuer's stored keys from CrewAuthKeys, and the vessel id from the
 * ship service. It then validates the subject JWT against all of them, checks its claims, and
 * verifies the request's DPoP proof against the token's cnf.jkt. The token's jti is recorded in
 * the database so it can be spent only once. Only then is a principal built, holding just sub and
 * dpop_jkt, for OpenIddict to issue tokens from. Any failure rejects the request and returns at
 * once.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using LanvoTec.Services.DigitalPlaformClient;
using BranoLin.Client.Configuration;
using BranoLin.Client.Data;
using BranoLin.Client.Domain;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;
using static OpenIddict.Server.OpenIddictServerEvents;
using static OpenIddict.Server.OpenIddictServerHandlers;
using ShipSdk = IxdeTec.Client.Ship.Ship;
using WK = Google.Protobuf.WellKnownTypes;

namespace BranoLin.Client.CrewAuth;

/// <summary>
/// Takes a user token from Crew.Auth and validates its authenticity with the stored public keys of the
/// Crew.Auth instance the vessel belongs to.
/// </summary>
public sealed class ValidateCrewVesselSubjectToken : IOpenIddictServerHandler<ProcessAuthenticationContext>
{
	/// <summary>The Access claim that holds the thumbprint a token is bound to.</summary>
	public const string DpopJktClaim = "dpop_jkt";

	private readonly CrewAuthEnvironment environment;
	private readonly CrewAuthKeys keys;
	private readonly ShipSdk.ShipClient shipClient;
    private readonly DpopProofValidator dpopProofValidator;
    private readonly ApplicationDbContext db;
	private readonly IOptions<CrewAuthOptions> options;
	private readonly ILogger<ValidateCrewVesselSubjectToken> logger;

	private static readonly JsonWebTokenHandler Handler = new() { MapInboundClaims = false };

	/// <summary>
	/// The order is one less than ValidateSubjectToken, so this handler runs first and can turn
	/// that handler off before it runs.
	/// </summary>
	public static OpenIddictServerHandlerDescriptor Descriptor { get; } = OpenIddictServerHandlerDescriptor.CreateBuilder<ProcessAuthenticationContext>()
		.UseScopedHandler<ValidateCrewVesselSubjectToken>()
		.SetOrder(ValidateSubjectToken.Descriptor.Order - 1)
		.SetType(OpenIddictServerHandlerType.Custom)
		.Build();

	public ValidateCrewVesselSubjectToken(
		CrewAuthEnvironment environment,
		CrewAuthKeys keys,
		ShipSdk.ShipClient shipClient,
		DpopProofValidator dpopProofValidator,
		ApplicationDbContext db,
		IOptions<CrewAuthOptions> options,
		ILogger<ValidateCrewVesselSubjectToken> logger)
	{
		this.environment = environment;
		this.keys = keys;
		this.shipClient = shipClient;
        this.dpopProofValidator = dpopProofValidator;
        this.db = db;
		this.options = options;
		this.logger = logger;
	}

	public async ValueTask HandleAsync(ProcessAuthenticationContext context)
	{
		// Requests to other endpoints and other grant types are left to the remaining handlers
		// unchanged.
		if (context.EndpointType != OpenIddictServerEndpointType.Token || !context.Request.IsTokenExchangeGrantType())
			return;

		context.ValidateSubjectToken = false;

		if (!string.IsNullOrEmpty(context.Request.ActorToken))
		{
			context.Reject(
				error: OpenIddictConstants.Errors.InvalidRequest,
				description: "Actor tokens are not supported.");
			return;
		}

		string issuer;
		try
		{
			// A HttpRequestException from the link client is reported as temporarily unavailable.
			// A null issuer passes through the ! and is caught by the check below.
			issuer = (await environment.GetIssuerAsync())!;
		}
		catch (HttpRequestException ex)
		{
			logger.LogWarning(ex, "Token exchange rejected: could not ask the link client for the platform");
			context.Reject(error: OpenIddictConstants.Errors.TemporarilyUnavailable, description: "The vessel's Garrato Cloud environment is unavailable.");
			return;
		}
		if (issuer is null)
		{
			context.Reject(error: OpenIddictConstants.Errors.ServerError, description: "The vessel's Garrato Cloud environment has no known Crew.Auth issuer.");
			return;
		}

		// Keys are only read from the database here, never fetched, so until
		// CrewAuthKeys.RefreshAsync has stored them every exchange is rejected.
		var signingKeys = await this.keys.GetAsync(issuer, context.CancellationToken);
		if (signingKeys is null)
		{
			context.Reject(
				error: OpenIddictConstants.Errors.InvalidRequest,
				description: "Crew.Auth's keys have not been fetched yet.");
			return;
        }

		long expectedVesselId;
        {
			try
			{
				// A gRPC failure while reading the ship info is reported as temporarily
				// unavailable rather than as a bad request.
				var shipInfo = await shipClient.GetShipInfoAsync(new WK::Empty(), cancellationToken: context.CancellationToken);

				expectedVesselId = shipInfo.Id;
			}
			catch (Grpc.Core.RpcException ex)
			{
				logger.LogWarning(ex, "Token exchange rejected: could not read the ShipId");
				context.Reject(error: OpenIddictConstants.Errors.TemporarilyUnavailable, description: "The vessel's ShipId is unavailable.");
				return;
			}
		}

		var settings = options.Value;
		// The audience ties the token to this vessel. For example, a vessel id of 42 gives
		// "urn:garrato:vessel:42". Lifetime is checked with the library defaults, widened by the
		// configured ClockSkew.
		var result = await Handler.ValidateTokenAsync(context.SubjectToken, new TokenValidationParameters
		{
			IssuerSigningKeys = signingKeys.GetSigningKeys(),
			ValidIssuer = issuer,
			ValidAudience = "urn:garrato:vessel:" + expectedVesselId.ToString(CultureInfo.InvariantCulture),
			ValidAlgorithms = [SecurityAlgorithms.RsaSha256],
			ValidTypes = ["exchange+jwt"],
			ClockSkew = settings.ClockSkew,
		});
		if (!result.IsValid)
		{
			logger.LogWarning(result.Exception, "Token exchange rejected: invalid subject token");
			context.Reject(error: OpenIddictConstants.Errors.InvalidRequest, description: "The subject token is invalid.");
			return;
		}

		var jwt = (JsonWebToken)result.SecurityToken;
		var jkt = ReadJkt(jwt);
		// Each ??= runs only while rejection is still null, so only the first failing check is
		// reported, in this order: client_id, sub, jti, then cnf.jkt.
		string? rejection = jwt.TryGetPayloadValue("client_id", out string? clientId) && clientId == "workspace-native"
			? null
			: "The subject token was not issued to workspace-native.";
		rejection ??= TryParseId(jwt.Subject, out _)
			? null
			: "The subject token's sub is not an account id.";
		rejection ??= string.IsNullOrEmpty(jwt.Id)
			? "The subject token has no jti."
			: null;
		rejection ??= jkt is null
			? "The subject token has no cnf.jkt."
			: null;
		if (rejection is not null)
		{
			context.Reject(error: OpenIddictConstants.Errors.InvalidRequest, description: rejection);
			return;
		}

		// jkt cannot be null here, because the cnf.jkt check above would already have rejected the
		// request.
		var dpopError = await dpopProofValidator.ValidateAsync(context.Transaction.GetHttpRequest()!, jkt!);
		if (dpopError is not null)
		{
			logger.LogWarning("Token exchange for {AccountId} rejected: {Error}", jwt.Subject, dpopError);
			context.Reject(error: DpopProofValidator.InvalidDpopProof, description: dpopError);
			return;
		}

		// Spend the token.
		var forgetAt = jwt.ValidTo + settings.ClockSkew;
		// The key is prefixed with the issuer so equal jti values from different Crew.Auth
		// instances don't collide. The token is spent only after the DPoP proof has passed, so a
		// bad proof does not use it up. It is kept until its expiry plus ClockSkew, after which it
		// would fail the lifetime check anyway.
		bool consumed = await TryConsumeAsync(issuer + ":" + jwt.Id, forgetAt, context.CancellationToken);
		if (!consumed)
		{
			context.Reject(error: OpenIddictConstants.Errors.InvalidRequest, description: "The subject token has already been used.");
			return;
		}

		// Hand OpenIddict only the account and the key binding to issue the real tokens from.
		var subjectIdentity = new ClaimsIdentity(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
		subjectIdentity.SetClaim(OpenIddictConstants.Claims.Subject, jwt.Subject);
		subjectIdentity.SetClaim(DpopJktClaim, jkt!);
		context.SubjectTokenPrincipal = new ClaimsPrincipal(subjectIdentity);
	}

	/// <summary>
	/// NumberStyles.None rejects signs and whitespace, and id &gt; 0 rejects zero. The round-trip
	/// comparison rejects leading zeros: "007" parses to 7, but "7" does not equal "007".
	/// </summary>
	public static bool TryParseId(string? value, out long id)
		=> long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0
			&& value == id.ToString(CultureInfo.InvariantCulture);

	/// <summary>Record that the id has been used. <see langword="false"/> if it already was.</summary>
	private async Task<bool> TryConsumeAsync(string key, DateTime forgetAt, CancellationToken cancellationToken)
	{
		// Forget the ids that have expired.
		var now = DateTime.UtcNow;
		// Expired rows are purged on each call, before the insert, so the table holds only tokens
		// that could still pass validation.
		await db.UsedSubjectTokens.Where(t => t.ExpiresAt < now).ExecuteDeleteAsync(cancellationToken);

		var used = db.UsedSubjectTokens.Add(new UsedSubjectToken { Key = key, ExpiresAt = forgetAt });
		try
		{
			// A SQLite constraint error on save is taken to mean the key is already recorded, so
			// the token is treated as used.
			await db.SaveChangesAsync(cancellationToken);
			return true;
		}
		catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: SQLitePCL.raw.SQLITE_CONSTRAINT })
		{
			return false;
		}
		finally
		{
			// Detaching in finally keeps a failed insert from staying tracked in the context and
			// being saved again by a later SaveChanges.
			used.State = EntityState.Detached;
		}
	}

	/// <summary>The JKT that the subject token is bound to, or <see langword="null"/> if it has none.</summary>
	private static string? ReadJkt(JsonWebToken jwt)
	{
		// cnf must be a JSON object with a string jkt; any other shape yields null, which leads to
		// the request being rejected.
		if (!jwt.TryGetPayloadValue("cnf", out JsonElement cnfElement) || cnfElement.ValueKind != JsonValueKind.Object)
			return null;
		if (!cnfElement.TryGetProperty("jkt", out JsonElement jkt) || jkt.ValueKind != JsonValueKind.String)
			return null;
		return jkt.GetString();
	}
}
