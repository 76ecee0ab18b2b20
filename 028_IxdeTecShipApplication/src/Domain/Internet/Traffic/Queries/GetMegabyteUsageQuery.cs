using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using MediatR;
using System.Data.Common;
using Dapper;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries
{
    /// <summary>
    /// Asks for the megabytes a user has used, optionally narrowed to one method and an IP address.
    /// </summary>
    public class GetMegabyteUsageQuery : IRequest<(MegabyteUsageDto result, ErrorResult errorResult)>
    {
        public long UserId { get; set; }
        public long? MethodId { get; set; }
        public string IpAddress { get; set; }
    }
}
