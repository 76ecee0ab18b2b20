/*
 * Carries cloud connection settings as plain data: a schedule method, a resume flag, optional
 * numeric delays and intervals, and a list of scheduled times, each with an identifier.
 */
using System;
using System.Collections.Generic;

namespace IxdeTec.Ship.Application.Dtos.Connection;

public class CloudSettingsDto
{
    public ScheduleMethod ScheduleMethod { get; set; }

    public bool AlwaysResume { get; set; }

    public int? NotifyLcrFail { get; set; }

    public int? LcrDelay { get; set; }

    public int? SeaUpdateInterval { get; set; }

    public int? ConnectionInterval { get; set; }

    public IEnumerable<ScheduleTime> Schedule { get; set; }
}

public class ScheduleTime
{
    public long Id { get; set; }
    public DateTime Time { get; set; }
}
