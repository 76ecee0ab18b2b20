/*
 * Counts leases, on any range, that hold the address, leaving out the lease with Id; a count above
 * zero answers true.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;

/// <summary>Whether another lease (not Id) already has the address.</summary>
public class DhcpLeaseIpExistsQuery : IRequest<bool>
{
    public long Id { get; set; }
    public string Ip { get; set; }
}

public class DhcpLeaseIpExistsHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<DhcpLeaseIpExistsQuery, bool>
{
    public async Task<bool> Handle(DhcpLeaseIpExistsQuery query, CancellationToken cancellationToken)
    {
        // Leaving out Id lets an edited lease keep its own address; an Id that matches no lease
        // checks every lease.
        const string sql = "SELECT COUNT(*) FROM DV_DHCPLEASE WHERE DHL_IPADDRESS = :Ip AND DHL_DHCPLEAESEID <> :Id";

        return await _dbConnection.ExecuteScalarAsync<int>(sql, new { query.Ip, query.Id }) > 0;
    }
}
