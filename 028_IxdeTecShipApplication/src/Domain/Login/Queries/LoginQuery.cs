using System.Data.Common;
using System.Security.Claims;
using Dapper;
using IxdeTec.Ship.Application.Domain.Account.Queries;
using IxdeTec.Ship.Application.Domain.RoleAppPassword;
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

namespace IxdeTec.Ship.Application.Domain.Login.Queries;

/// <summary>
/// Checks an e-mail address or alias and a password. With an HttpContext a successful check
/// signs the account in with the "Cookies" scheme; without one (gRPC) only the result is given.
/// </summary>
public class LoginQuery : IRequest<LoginResponse>
{
    public string Username { get; init; }
    public string Password { get; init; }
    public bool RememberMe { get; init; }
    public bool CheckChangePassword { get; init; }
    public HttpContext? HttpContext { get; init; }
}

/// <summary>The user type of the ASP.NET Identity password hashes (USR_HASHEDANDSALTEDPWD, RAP_PASSWORD).</summary>
public class IxdeTecUser
{
}

public class LoginQueryHandler : BaseHandler, IRequestHandler<LoginQuery, LoginResponse>
{
    private readonly IMediator _mediator;
    private readonly IOptions<PasswordHasherOptions> _phoOptions;

    private class User
    {
        public long Id { get; set; }
        public long VesselId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public int RowStatus { get; set; }
        public bool IsStationary { get; set; }
        public bool ForceChangePassword { get; set; }
    }

    public LoginQueryHandler(DbConnection dbConnection, IMediator mediator, IOptions<PasswordHasherOptions> phoOptions)
        : base(dbConnection)
    {
        _mediator = mediator;
        _phoOptions = phoOptions;
    }

    public async Task<LoginResponse> Handle(LoginQuery query, CancellationToken cancellationToken)
    {
        // The web sign-in and the gRPC Authenticate each name a wrong e-mail or password their own way.
        var invalid = query.HttpContext != null ? LoginResult.InvalidEmailOrPassword : LoginResult.InvalidCredentials;
        if (string.IsNullOrEmpty(query.Username) || string.IsNullOrEmpty(query.Password))
        {
            return invalid;
        }

        var user = await GetUser(query.Username);

        // A deleted account counts as unknown; a disabled one is locked out.
        if (user == null || user.RowStatus >= 2)
        {
            return invalid;
        }

        if (user.RowStatus == 1)
        {
            return LoginResult.AccountLockedOut;
        }

        var credentials = await ValidateCredentials(user, query.Password);

        if (!credentials.PasswordMatch)
        {
            // An app password whose creator is no longer on hire is refused as such.
            return credentials.IsAppPassword ? LoginResult.InvalidCredentials : invalid;
        }

        if (user.IsStationary)
        {
            if (user.VesselId != await GetVesselId())
            {
                return LoginResult.UserNotExistsInCurrentShip;
            }

            // Stationary accounts are reached through role app passwords where UBAC says so.
            if (!credentials.IsAppPassword &&
                !await _mediator.Send(new CanDirectLoginToStationaryAccountQuery { AccountId = user.Id }, cancellationToken))
            {
                return query.HttpContext != null
                    ? LoginResult.DirectLoginQueryDisabledForThisShip
                    : LoginResult.DirectLoginForbidden;
            }
        }

        LoginResponse response = new LoginResponse
        {
            LoginResult = LoginResult.Success,
            AppPasswordCreatorAccountId = credentials.IsAppPassword ? credentials.CreatorAccountId : null,
            AppPasswordCreatorAccountEmail = credentials.IsAppPassword ? credentials.CreatorAccountEmail : null
        };

        if (user.ForceChangePassword)
        {
            // The web GUI asks for a new password first; other callers get the account with the flag.
            if (query.CheckChangePassword)
            {
                return LoginResult.ResetPassword;
            }

            response = response with { LoginResult = LoginResult.ForceChangePassword };
        }

        if (query.HttpContext != null && response.LoginResult == LoginResult.Success)
        {
            await SignIn(query.HttpContext, user, credentials.IsAppPassword ? credentials.CreatorAccountId : user.Id, query.RememberMe);
        }

        return response;
    }

    private Task<User> GetUser(string username)
    {
        var sql = @"SELECT du.USR_USERID Id,
                           NVL(du.VES_VESSELID, -1) VesselId,
                           du.USR_NAME Name,
                           du.USR_EMAIL Email,
                           NVL(du.USR_ROWSTATUS, 0) RowStatus,
                           NVL(du.USR_VESSELUSER, 0) IsStationary,
                           NVL(du.USR_FORCECHANGEPASSWORD, 0) ForceChangePassword
                    FROM DV_USER du
                    WHERE LOWER(du.USR_EMAIL) = LOWER(:username)
                       OR du.USR_USERID IN (SELECT da.USR_USERID FROM DV_ALIAS da WHERE LOWER(da.ALS_ALIAS) = LOWER(:username))
                    ORDER BY NVL(du.USR_ROWSTATUS, 0)";

        return _dbConnection.QueryFirstOrDefaultAsync<User>(sql, new { username });
    }

    /// <summary>
    /// The account's own password (ASP.NET Identity hash, or the legacy MD5 hash while no new hash
    /// is stored) and, for a stationary account, the role app passwords made for it.
    /// </summary>
    private async Task<ValidateCredentialsResult> ValidateCredentials(User user, string password)
    {
        var sql = @"SELECT du.USR_CRYPTED_PASSWORD CryptedPassword, du.USR_HASHEDANDSALTEDPWD Sha256Password
                    FROM DV_USER du WHERE du.USR_USERID = :Id";
        var authentication = await _dbConnection.QueryFirstAsync<AuthenticationResult>(sql, new { user.Id });

        if (VerifyAccountPassword(authentication, password))
        {
            return true;
        }

        if (!user.IsStationary)
        {
            return false;
        }

        sql = @"SELECT rap.RAP_ROLEAPPPASSWORDID AppPasswordId,
                       rap.RAP_PASSWORD AppPassword,
                       rap.USR_USERID_CREATOR AppPasswordCreatorId,
                       du.USR_EMAIL AppPasswordCreatorEmail,
                       IS_USER_ONHIRE(rap.USR_USERID_CREATOR) CreatorHasHire
                FROM DV_ROLEAPPPASSWORD rap
                JOIN DV_USER du ON du.USR_USERID = rap.USR_USERID_CREATOR
                WHERE rap.USR_USERID_TARGET = :Id AND rap.RAP_DELETED_AT IS NULL";
        var appPasswords = await _dbConnection.QueryAsync<AuthenticationResult>(sql, new { user.Id });

        var hasher = new PasswordHasher<IxdeTecUser>(_phoOptions);
        foreach (var appPassword in appPasswords)
        {
            if (hasher.VerifyHashedPassword(null!, appPassword.AppPassword, password) == PasswordVerificationResult.Failed)
            {
                continue;
            }

            if (!appPassword.CreatorHasHire)
            {
                return new ValidateCredentialsResult { PasswordMatch = false, IsAppPassword = true };
            }

            await _mediator.Send(new SetRoleAppPasswordLastUsed(appPassword.AppPasswordId));

            return new ValidateCredentialsResult
            {
                PasswordMatch = true,
                IsAppPassword = true,
                CreatorAccountId = appPassword.AppPasswordCreatorId,
                CreatorAccountEmail = appPassword.AppPasswordCreatorEmail
            };
        }

        return false;
    }

    private bool VerifyAccountPassword(AuthenticationResult authentication, string password)
    {
        if (string.IsNullOrEmpty(authentication.Sha256Password))
        {
            return MD5Password.VerifyMd5Hash(password, authentication.CryptedPassword ?? string.Empty);
        }

        var hasher = new PasswordHasher<IxdeTecUser>(_phoOptions);
        return hasher.VerifyHashedPassword(null!, authentication.Sha256Password, password) != PasswordVerificationResult.Failed;
    }

    /// <summary>
    /// "sub" is the signed-in account; "originsub" the person behind it: the creator of the role
    /// app password used, else the account itself.
    /// </summary>
    private static Task SignIn(HttpContext httpContext, User user, long originId, bool rememberMe)
    {
        var claims = new List<Claim>
        {
            new("sub", user.Id.ToString()),
            new("originsub", originId.ToString()),
            new(ClaimTypes.Name, user.Name ?? user.Email),
            new(ClaimTypes.Email, user.Email)
        };
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, "Cookies"));

        return httpContext.SignInAsync("Cookies", principal, new AuthenticationProperties { IsPersistent = rememberMe });
    }
}
