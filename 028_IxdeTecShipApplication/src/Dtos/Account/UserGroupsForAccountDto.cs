/*
 * Record mapping one user id to group ids; the list starts empty, not null.
 */
using System.Collections.Generic;

namespace IxdeTec.Ship.Application.Dtos.Account
{
    public record UserGroupsForAccountDto
    {
        public long UserId { get; init; }
        public List<long> GroupIds { get; set; } = new List<long>();

    }
}
