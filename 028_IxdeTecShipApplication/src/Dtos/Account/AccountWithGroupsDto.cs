/*
 * Account record whose id, name and email are init-only, fixed after construction.
 */
using System.Collections.Generic;

namespace IxdeTec.Ship.Application.Dtos.Account
{
    public record AccountWithGroupsDto
    {
        public long Id { get; init; }
        public string Name { get; init; }
        public string Email { get; init; }
        public string? Rank { get; set; }

        /// <summary>
        /// Starts as an empty list, so it is not null unless reassigned.
        /// </summary>
        public List<long> GroupIds { get; set; } = new List<long>();
    }
}
