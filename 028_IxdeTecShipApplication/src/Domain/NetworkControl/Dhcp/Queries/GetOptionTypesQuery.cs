/*
 * Lists the DHCP option types with id and description, ordered by id; option rows reference them
 * through DOT_DHCPOPTIONTYPEID.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;

public class GetOptionTypesQuery : IRequest<IEnumerable<DhcpOptionTypeDto>>
{
}

public class GetOptionTypesHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<GetOptionTypesQuery, IEnumerable<DhcpOptionTypeDto>>
{
    public Task<IEnumerable<DhcpOptionTypeDto>> Handle(GetOptionTypesQuery query, CancellationToken cancellationToken)
    {
        // An unfiltered lookup read; its ids are what DhcpOptionDto.OptionTypeId holds when
        // options are inserted.
        const string sql = @"SELECT DOT_DHCPOPTIONTYPEID Id, DOT_DESCRIPTION Description
                             FROM DV_DHCPOPTIONTYPE
                             ORDER BY DOT_DHCPOPTIONTYPEID";

        return _dbConnection.QueryAsync<DhcpOptionTypeDto>(sql);
    }
}
