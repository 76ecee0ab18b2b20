/*
 * Pairs a yes/no flag with an optional date that stays null unless assigned.
 */
using System;

namespace IxdeTec.Ship.Application.Dtos.Internet.Quota
{
    public class IsTopUpAllowedDto
    {
        public bool IsTopUpAllowed { get; set; }
        public DateTime? DisabledDate { get; set; }
    }
}
