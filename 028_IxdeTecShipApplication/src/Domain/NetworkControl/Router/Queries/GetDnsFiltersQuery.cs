/*
 * Returns every DNS filter in DV_DNSFILTER as id and description pairs, with no filtering or
 * ordering.
 */
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Router.Queries;

public class GetDnsFiltersQuery : IRequest<IEnumerable<DnsFilterDto>>;


public class GetDnsFiltersHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<GetDnsFiltersQuery, IEnumerable<DnsFilterDto>>
{
    public Task<IEnumerable<DnsFilterDto>> Handle(GetDnsFiltersQuery query, CancellationToken cancellationToken)
    {
        // The column aliases Id and Description let Dapper map each row onto DnsFilterDto by name.
        var queryToExecute = @"SELECT dd.DNS_DNSFILTERID Id,
                               dd.DNS_DESCRIPTION Description
                        FROM DV_DNSFILTER dd";
        
        return _dbConnection.QueryAsync<DnsFilterDto>(queryToExecute);
    }
}
