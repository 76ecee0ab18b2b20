/*
 * One user's row in a usage report: nullable id, contact fields, two flags, a status, three long
 * byte totals and an optional sequence of per-gateway entries.
 */
using IxdeTec.Ship.Application.Dtos.Shared;
using System.Collections.Generic;

namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class UserUsageDto
    {
        public long? UserId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public bool IsComputerRule { get; set; } = false;
        public RowStatus UserStatus { get; set; }
        public bool IsOnHire { get; set; } = false;
        public long BytesThisMonth { get; set; } = 0;
        public long BytesThisWeek { get; set; } = 0;
        public long BytesToday { get; set; } = 0;
        /// <summary>
        /// Marked nullable and null unless assigned, so consumers must check it before enumerating.
        /// </summary>
        public IEnumerable<UserGatewayUsageDto>? Gateways { get; set; }
    }
}
