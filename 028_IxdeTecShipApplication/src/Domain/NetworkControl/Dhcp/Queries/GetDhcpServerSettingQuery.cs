/*
 * Loads one DHCP server for editing: the range row by id, then its options ordered by id and its
 * leases ordered by address. A missing range returns NotFound before the child queries run. The
 * result is the same DhcpServerSettingDto that the create and update handlers take.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;

public class GetDhcpServerSettingQuery : IRequest<(DhcpServerSettingDto, ErrorResult)>
{
    public long Id { get; set; }
}

public class GetDhcpServerSettingHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<GetDhcpServerSettingQuery, (DhcpServerSettingDto, ErrorResult)>
{
    public async Task<(DhcpServerSettingDto, ErrorResult)> Handle(GetDhcpServerSettingQuery query, CancellationToken cancellationToken)
    {
        const string sql = @"SELECT DHR_DHCPRANGEID Id,
                                    DHR_IPADDRESS Ip,
                                    DHR_ACTIVE Active,
                                    DHR_RANGESTART RangeStart,
                                    DHR_RANGEEND RangeEnd,
                                    DHR_NETMASK Netmask,
                                    DHR_LEASETIME LeaseTime
                             FROM DV_DHCPRANGE
                             WHERE DHR_DHCPRANGEID = :Id";

        // QueryFirstOrDefaultAsync returns null when no row matches the id.
        var setting = await _dbConnection.QueryFirstOrDefaultAsync<DhcpServerSettingDto>(sql, new { query.Id });
        if (setting == null)
        {
            return ErrorResult.Failure<DhcpServerSettingDto>(HttpStatusCode.NotFound, "DHCP server not found");
        }

        // Options and leases are filled in only after the range is found, so the NotFound path
        // never queries them.
        setting.Options = await _dbConnection.QueryAsync<DhcpOptionDto>(
            @"SELECT DHO_DHCPOPTIONID Id, DOT_DHCPOPTIONTYPEID OptionTypeId, DHO_VALUE Value
              FROM DV_DHCPOPTION WHERE DHR_DHCPRANGEID = :Id ORDER BY DHO_DHCPOPTIONID", new { query.Id });
        // Leases keep their Id here; sending them back unchanged through an update keeps those ids
        // through NVL in the lease insert.
        setting.Leases = await _dbConnection.QueryAsync<DhcpLeaseDto>(
            @"SELECT DHL_DHCPLEAESEID Id,
                                 DHL_HOSTNAME Hostname,
                                 DHL_STATIC IsStatic,
                                 DHL_MACADDR Mac,
                                 DHL_IPADDRESS Ip,
                                 DHL_DESCRIPTION Description
              FROM DV_DHCPLEASE WHERE DHR_DHCPRANGEID = :Id ORDER BY DHL_IPADDRESS", new { query.Id });

        return ErrorResult.Success(setting);
    }
}
