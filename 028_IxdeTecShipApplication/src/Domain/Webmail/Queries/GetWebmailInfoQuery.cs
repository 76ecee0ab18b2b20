/*
 * Builds the webmail URL for the given host without querying the database; the connection is only
 * handed to the base handler.
 */
using IxdeTec.Ship.Application.Dtos.Ship;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Webmail.Queries;

public class GetWebmailInfoQuery: IRequest<Dtos.Webmail.WebmailInfoDto>
{
    /// <summary>
    /// Ip address of ship api
    /// </summary>
    public string Host { get; set; }
}

public class GetWebmailInfoQueryHandler(DbConnection dbConnection) : BaseHandler(dbConnection),
    IRequestHandler<GetWebmailInfoQuery, Dtos.Webmail.WebmailInfoDto>
{
    public Task<Dtos.Webmail.WebmailInfoDto> Handle(GetWebmailInfoQuery query, CancellationToken cancellationToken)
    {
        return Task.Run(() => new Dtos.Webmail.WebmailInfoDto
        {
            _path = "http://" + query.Host + "/Ship/Services/Webmail/index.php"
        });
    }
}
