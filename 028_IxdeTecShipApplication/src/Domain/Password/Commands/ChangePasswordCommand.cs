/*
 * Changes a user's password inside one database transaction that is committed only when every
 * check passes. Handle looks the user up by email and can verify the old password against either
 * the legacy crypted column or the ASP.NET Core Identity hash. It can also check the new password
 * against the stored policy regex, and it rejects a stationary user whose vessel differs from the
 * one BaseHandler reports. It then writes a new Identity hash and may clear the force-change flag.
 * For a non-stationary user with a hire covering today, it also stores an encrypted copy produced
 * by the LanvoTec client service.
 */
using IxdeTec.Ship.Application.Domain.Login.Queries;
using IxdeTec.Ship.Application.Domain.Password.Commands;
using IxdeTec.Ship.Application.Dtos.Password;
using IxdeTec.Ship.Application.Dtos.PasswordPolicy;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using LanvoTec.Services.DigitalPlaformClient;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace IxdeTec.Ship.Application.Domain.Password.Commands
{
    public class ChangePasswordCommand : ChangePasswordDto, IRequest<ErrorResult>
    {
        /// <summary>
        /// Both of these flags default to false, so the policy check and the clearing of the
        /// force-change flag happen only when the caller opts in; VerifyOldPwd is the only check
        /// that is on by default.
        /// </summary>
        public bool ValidatePasswordPolicy;
        public bool ResetForceChangePassword;
        public bool VerifyOldPwd = true;
    }

    public class ChangePasswordHandler : BaseHandler, IRequestHandler<ChangePasswordCommand, ErrorResult>
    {
        private readonly IOptions<PasswordHasherOptions> _phoOptions;
        private readonly ILogger<ChangePasswordHandler> _logger;
        private readonly ILanvoTecClientService _lanvoTecClientService;

        /// <summary>
        /// Row shape for GetUser and the type argument for PasswordHasher; Dapper fills its
        /// properties from the column aliases in GetUser.
        /// </summary>
        private class User
        {
            public long Id { get; set; }

            public long VesselId { get; set; }

            public bool IsStationary { get; set; }
            public bool HasHire { get; set; }

            public string CryptedPassword { get; set; }

            public string Sha256Password { get; set; }
        }

        public ChangePasswordHandler(DbConnection dbConnection,
            IOptions<PasswordHasherOptions> phoOptions,
            ILogger<ChangePasswordHandler> logger,
            ILanvoTecClientService lanvoTecClientService)
            : base(dbConnection)
        {
            _phoOptions = phoOptions;
            _logger = logger;
            _lanvoTecClientService = lanvoTecClientService;
        }

        public async Task<ErrorResult> Handle(ChangePasswordCommand command, CancellationToken cancellationToken)
        {
            var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

            var user = await GetUser(command.Email);

            if (user == null)
            {
                return ErrorResult.Failure(HttpStatusCode.BadRequest, "Invalid user");
            }

            if (command.VerifyOldPwd)
            {
                // An empty Identity hash column means the account has only the legacy crypted
                // password, so the old password is checked with MD5Password.VerifyMd5Hash, with a
                // null crypted value passed as an empty string.
                if (user.Sha256Password == null || user.Sha256Password == "")
                {
                    if (!MD5Password.VerifyMd5Hash(command.OldPassword, user.CryptedPassword ?? string.Empty))
                    {
                        return ErrorResult.Failure(HttpStatusCode.BadRequest, "Incorrect username or password");
                    }
                }
                else
                {
                    var hasher = new PasswordHasher<User>(_phoOptions);
                    var result = hasher.VerifyHashedPassword(new User(), user.Sha256Password, command.OldPassword);

                    // Only Failed rejects; SuccessRehashNeeded is accepted, and ChangePassword
                    // below replaces the hash anyway using the current hasher options.
                    if (result == PasswordVerificationResult.Failed)
                    {
                        return ErrorResult.Failure(HttpStatusCode.BadRequest, "Incorrect username or password");
                    }
                }
            }

            if (command.ValidatePasswordPolicy)
            {
                if (!await ValidatePasswordPolicy(command.NewPassword))
                {
                    return ErrorResult.Failure(HttpStatusCode.BadRequest, "Password doesn't meet the required criteria");
                }
            }

            long vesselId = await GetVesselId();

            // VesselId is -1 when the user has no vessel, so a stationary user without a vessel
            // passes only if GetVesselId also returns -1.
            if (user.IsStationary && user.VesselId != vesselId)
            {
                return ErrorResult.Failure(HttpStatusCode.BadRequest, "The stationary user does not belong to this vessel");
            }

            // Only the Identity hash column is written, so after this change the old-password
            // check takes the Identity branch instead of the legacy one.
            await ChangePassword(user.Id, command.NewPassword);

            if (command.ResetForceChangePassword)
            {
                await ResetForceChangePassword(user.Id);
            }

            if (!user.IsStationary && user.HasHire)
            {
                // StoreUserProvisioningPassword logs and swallows any failure, so the password
                // change still commits without a provisioning copy.
                await StoreUserProvisioningPassword(user.Id, command.NewPassword, cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);

            return ErrorResult.Success();
        }

        private async Task<bool> ValidatePasswordPolicy(string newPassword)
        {
            var sql = $@"SELECT PAS_REGEX
                        FROM DV_PASSWORDPOLICY";

            // A missing policy row and a null PAS_REGEX both fall back to
            // PasswordPolicyDto.Default.PasswordRegex.
            string regexPattern = await _dbConnection.QueryFirstOrDefaultAsync<string>(sql) ?? PasswordPolicyDto.Default.PasswordRegex;

            // Regex.IsMatch succeeds on a match anywhere in the string, so the policy pattern must
            // carry its own anchors to constrain the whole password.
            return Regex.IsMatch(newPassword, regexPattern);
        }

        private async Task<int> ChangePassword(long id, string newPassword)
        {
            var hasher = new PasswordHasher<User>(_phoOptions);
            // The default PasswordHasher does not read the user argument, so a blank User is
            // enough; the resulting string embeds its own salt and format marker.
            string hashedAndSaltedPwd = hasher.HashPassword(new User(), newPassword);

            var sqlChangePassword = $@"UPDATE DV_USER 
                        SET USR_HASHEDANDSALTEDPWD = :password   
                        WHERE USR_USERID = :id";

            return await _dbConnection.ExecuteAsync(sqlChangePassword, new { password = hashedAndSaltedPwd, id = id });
        }

        private async Task<int> ResetForceChangePassword(long id)
        {
            var sqlResetForceChangePassword = $@"UPDATE DV_USER 
                        SET USR_FORCECHANGEPASSWORD = 0 
                        WHERE USR_USERID = :id";

            return await _dbConnection.ExecuteAsync(sqlResetForceChangePassword, new { id = id });
        }

        private async Task StoreUserProvisioningPassword(long id, string newPassword, CancellationToken cancellationToken)
        {
            string sql = @"UPDATE DV_USER 
                        SET USR_PROVISIONINGPASSWORD = :password
                        WHERE USR_USERID = :id";

            try
            {
                // Only the EncryptedMessage returned by the client service is stored, not the
                // plain new password.
                var encryptedPassword = await _lanvoTecClientService.EncryptMessage(new MessageDto(newPassword), cancellationToken);
                await _dbConnection.ExecuteAsync(sql, new { password = encryptedPassword.EncryptedMessage, id = id });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to encrypt provisioning password for user with id: {Id}. Skip storing provisioning password", id);
            }
        }

        private Task<User> GetUser(string Email)
        {
            // NVL gives -1 for a missing vessel and 0 for a missing vessel-user flag, and Dapper
            // maps the 0 or 1 values of IsStationary and HasHire onto the bools.
            var sql = $@"SELECT du.USR_USERID Id,
                               NVL(du.VES_VESSELID, -1) VesselId,
                               NVL(du.USR_VESSELUSER, 0) IsStationary,
                               CASE WHEN dh.USR_USERID IS NOT NULL THEN 1 ELSE 0 END AS HasHire,
                               du.USR_CRYPTED_PASSWORD CryptedPassword,
                               du.USR_HASHEDANDSALTEDPWD Sha256Password 
                        FROM DV_USER du
                        LEFT JOIN DV_HIRE dh ON dh.USR_USERID = du.USR_USERID
                            AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') >= hir_from
                            AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') <= hir_to
                        WHERE LOWER(du.USR_EMAIL) = LOWER(:Email)";

            // The hire join cuts the current UTC time down to its date, so a hire matches when
            // that date lies between hir_from and hir_to, inclusive; the email comparison ignores
            // case, and if several hires match, only the first joined row is used.
            return _dbConnection.QueryFirstOrDefaultAsync<User>(sql, new { UtcNow = DateTime.UtcNow, Email });
        }
    }
}
