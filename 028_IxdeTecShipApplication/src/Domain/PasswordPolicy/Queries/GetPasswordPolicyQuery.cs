/*
 * Returns the password policy stored in DV_PASSWORDPOLICY, or PasswordPolicyDto.Default when the
 * table has no row.
 */
using IxdeTec.Ship.Application.Dtos.PasswordPolicy;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.PasswordPolicy.Queries
{
    public class GetPasswordPolicyQuery : IRequest<PasswordPolicyDto>
    {
    }

    public class GetPasswordPolicyHandler : BaseHandler, IRequestHandler<GetPasswordPolicyQuery, PasswordPolicyDto>
    {
        public GetPasswordPolicyHandler(DbConnection dbConnection)
            : base(dbConnection)
        {
        }

        public async Task<PasswordPolicyDto> Handle(GetPasswordPolicyQuery query, CancellationToken cancellationToken)
        {
            var sql = $@"SELECT
                PAS_MINLEN MinPasswordLength,
                PAS_CAPLETTERSNUM CapitalLettersNumber,
                PAS_NUMBERSNUM NumbersNumber,
                PAS_SPECIALCHARSNUM SpecialCharactersNumber,
                PAS_REGEX PasswordRegex
              FROM DV_PASSWORDPOLICY";

            // Only the first row is read; of these columns, ChangePasswordHandler enforces only
            // PasswordRegex, and it falls back to the same default regex.
            PasswordPolicyDto? result = await _dbConnection.QueryFirstOrDefaultAsync<PasswordPolicyDto>(sql);

            // A row that exists but has null columns is returned as it is, not replaced by the
            // default.
            return result ?? PasswordPolicyDto.Default;
        }
    }
}
