/*
 * Creates an app password for a stationary target account on behalf of a non-stationary creator.
 * It checks both accounts, generates a password, hashes it with the ASP.NET Identity
 * PasswordHasher using the injected options, and stores only the hash with the vessel id. The
 * plain password is returned to the caller.
 */
using System.Data.Common;
using System.Net;
using Dapper;
using IxdeTec.Ship.Application.Domain.Login.Queries;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

namespace IxdeTec.Ship.Application.Domain.RoleAppPassword;

public record CreateRoleAppPasswordCommand(long TargetAccountId, long CreatorAccountId) : IRequest<(string?, ErrorResult)>;

public class RoleAppPasswordHandler(DbConnection dbConnection, IOptions<PasswordHasherOptions> options) : BaseHandler(dbConnection), IRequestHandler<CreateRoleAppPasswordCommand, (string?, ErrorResult)>
{
    private readonly IOptions<PasswordHasherOptions> _options = options;

    public async Task<(string?, ErrorResult)> Handle(CreateRoleAppPasswordCommand request, CancellationToken cancellationToken)
    {
        var isCreatorStationary = await UserIsStationary(request.CreatorAccountId);
        // Only an explicit true blocks the creator here, and only an explicit false blocks the
        // target below.
        if (isCreatorStationary == true)
            return ErrorResult.Failure<string?>(HttpStatusCode.Forbidden, "Creator account is stationary and cannot create app passwords.");

        var isTargetStationary = await UserIsStationary(request.TargetAccountId);
        if (isTargetStationary == false)
            return ErrorResult.Failure<string?>(HttpStatusCode.Forbidden, "Target account is not stationary and cannot have app passwords.");

        var password = AppPassword.GenerateAppPassword(16);
        PasswordHasher<IxdeTecUser> passwordHasher = new(_options);
        // No user instance is supplied to the hasher.
        string hashedPassword = passwordHasher.HashPassword(null!, password);
        long vesselId = await GetVesselId();

        // The new id is the vessel id times 1,000,000,000 plus the next sequence value. For
        // example, vessel 7 with sequence value 42 gives 7000000042, which keeps ids from
        // different vessels apart while the sequence stays below a billion. The created and
        // last-updated times get the same UtcNow.
        const string query = @"INSERT INTO DV_ROLEAPPPASSWORD (
    RAP_ROLEAPPPASSWORDID, VES_VESSELID, USR_USERID_CREATOR, USR_USERID_TARGET, RAP_PASSWORD, RAP_CREATED_AT, RAP_LASTUPDATED_AT
) VALUES (
    (:VesselId * 1000000000) + DV_ROLEAPPPASSWORD_SEQ.nextval, :VesselId, :CreatorAccountId, :TargetAccountId, :Password, :UtcNow, :UtcNow
)
RETURNING RAP_ROLEAPPPASSWORDID INTO :Id";
        var parameters = new DynamicParameters();
        parameters.Add("VesselId", vesselId);
        parameters.Add("CreatorAccountId", request.CreatorAccountId);
        parameters.Add("TargetAccountId", request.TargetAccountId);
        parameters.Add("Password", hashedPassword);
        parameters.Add("UtcNow", DateTime.UtcNow);
        // The RETURNING clause needs an output parameter bound to :Id.
        parameters.Add("Id", dbType: System.Data.DbType.Int64, direction: System.Data.ParameterDirection.Output);
        await _dbConnection.ExecuteAsync(query, parameters);
        // This returned value is the only place the password exists unhashed.
        return ErrorResult.Success<string?>(password);
    }
}
