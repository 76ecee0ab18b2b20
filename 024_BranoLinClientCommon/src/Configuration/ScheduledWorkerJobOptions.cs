/*
 * Scheduling settings for a worker job, with a shared default instance and a 10-minute interval.
 */
namespace BranoLin.Client.Common.Configuration;

public class ScheduledWorkerJobOptions
{
    public static ScheduledWorkerJobOptions Default { get; } = new();

    public int IntervalInMinutes { get; set; } = 10;
}
