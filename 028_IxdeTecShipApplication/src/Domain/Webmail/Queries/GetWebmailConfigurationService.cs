/*
 * Builds the webmail configuration from the first vessel row and the first company row, read in
 * two separate queries and returned together.
 */
using Dapper;
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.Webmail;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Domain.Webmail.Queries;

public class GetWebmailConfigurationService(DbConnection _dbConnection, ILogger<AutoRegisterService<GetWebmailConfigurationQuery, WebmailConfigurationDto>> _logger) : AutoRegisterService<GetWebmailConfigurationQuery, WebmailConfigurationDto>(_logger)
{
    protected override async Task<WebmailConfigurationDto> InternalHandle(GetWebmailConfigurationQuery request, CancellationToken cancellationToken)
    {
        // There is no WHERE clause, so the first vessel row is used, or null if there is none. NVL
        // turns a null SMTP authentication flag into 0.
        var vessel = await _dbConnection.QueryFirstOrDefaultAsync<WebmailVesselDto>(@"SELECT ves.VES_VESSELID Id,
       ves.VES_NAME Name,
       ves.VES_INSTALLEDVERSION InstalledVersion,
       ves.VES_IMAPPORT ImapPort,
       ves.VES_SMTPPORT SmtpPort,
       ves.VES_LDAPPORT LdapPort,
       NVL(ves.VES_SMTPAUTHENTICATIONSUPPORT, 0) SmtpAuthenticationSupport
FROM DV_VESSEL ves");

        // The stored columns deny while the DTO fields allow, so a stored 1 becomes 0 and a null
        // or any other value becomes 1. This company row is not joined to the vessel read above.
        var company = await _dbConnection.QueryFirstOrDefaultAsync<WebmailCompanyDto>(@"SELECT com.COM_COMPANYID Id,
       com.COM_COMPANYNAME Name,
       CASE WHEN NVL(com.COM_WMDENYLANGCHANGE, 0) = 1 THEN 0 ELSE 1 END AllowLanguageChange,
       CASE WHEN NVL(com.COM_RESTRICTWEBMAILFOLDER, 0) = 1 THEN 0 ELSE 1 END AllowFolderManagement
FROM DV_COMPANY com");

        return new WebmailConfigurationDto
        {
            Vessel = vessel,
            Company = company
        };
    }
}
