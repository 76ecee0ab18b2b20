/*
 * Reads the vessel's SMTP relay settings: the enabled flag, the forward host and port, and the
 * ship's own SMTP port. Each column is aliased to a property of SmtpRelaySettings.
 */
using MediatR;
using Dapper;
using System.Data.Common;  

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;

public record GetSmtpRelaySettings() : IRequest<IxdeTec.Ship.Worker.Service.Entities.Mail.SmtpRelaySettings>;

public class GetSmtpRelaySettingsHandler : IRequestHandler<GetSmtpRelaySettings, IxdeTec.Ship.Worker.Service.Entities.Mail.SmtpRelaySettings>
{
    private readonly DbConnection _dbConnection;
    public GetSmtpRelaySettingsHandler(DbConnection _dbConnection)
    {
        this._dbConnection = _dbConnection;
    }
    public async Task<IxdeTec.Ship.Worker.Service.Entities.Mail.SmtpRelaySettings> Handle(GetSmtpRelaySettings request, CancellationToken cancellationToken)
    {
        var sql = @"SELECT 
	DV_VESSEL.VES_SMTPRELAYSUPPORT Enabled,
	DV_VESSEL.VES_SMTPFORWARDHOST Host,
	DV_VESSEL.VES_SMTPFORWARDPort ForwardPort,
	DV_VESSEL.VES_SMTPPORT ShipSmtpPort
FROM dv_vessel";
        // QueryFirstAsync takes the first unordered vessel row and throws if DV_VESSEL is empty,
        // instead of returning a default.
        return await _dbConnection.QueryFirstAsync<IxdeTec.Ship.Worker.Service.Entities.Mail.SmtpRelaySettings>(sql);
    }
}
