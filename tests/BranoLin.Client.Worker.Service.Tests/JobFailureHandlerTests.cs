using Quartz;
using Quartz.Impl.Matchers;

namespace BranoLin.Client.Worker.Service.Tests;

/// <summary>The cloud has no GarratoDorranoOnPrem configuration, so 027 answers 500 and GetConfigJob fails.</summary>
public class FailingConfigFixture : WorkerFixture;

public class JobFailureHandlerTests(FailingConfigFixture fx) : IClassFixture<FailingConfigFixture>
{
    [Fact]
    public async Task A_failing_job_is_retried_three_times_at_5_10_and_15_seconds_then_left_to_its_schedule()
    {
        var runs = new List<JobRun>();
        for (var i = 1; i <= 4; i++) runs.Add(await fx.Runs.WaitFor("GetConfigJob", i, 40));

        Assert.All(runs, r => Assert.NotNull(r.Error));
        Assert.Equal("DEFAULT", runs[0].TriggerGroup);
        for (var n = 1; n <= 3; n++)
        {
            Assert.Equal("RetryTriggers", runs[n].TriggerGroup);
            var wait = (runs[n].Scheduled!.Value - runs[n - 1].Ended).TotalSeconds;
            Assert.InRange(wait, 5 * n - 1, 5 * n + 0.5);
        }

        // after the fourth failure no retry is left and the count starts again
        // (the job store takes back the data map and drops the spent trigger just after the listeners ran)
        await LanvoTec.Client.API.Tests.ClientApiFixture.WaitFor(async () =>
            (await fx.Scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.GroupEquals("RetryTriggers"))).Count == 0
            && (await fx.Scheduler.GetJobDetail(new JobKey("GetConfigJob")))!.JobDataMap.GetIntValue("NumTries") == 0, 5);
    }
}
