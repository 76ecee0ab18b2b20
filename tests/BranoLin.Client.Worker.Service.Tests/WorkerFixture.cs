using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using BranoLin.Client.Worker.Service.Db;
using BranoLin.Client.Worker.Service.Jobs;
using LanvoTec.Client.API.Infrastructure.Messages;
using LanvoTec.Client.API.Tests;
using MediatR;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;

namespace BranoLin.Client.Worker.Service.Tests;

/// <summary>
/// The cloud stand-in and 027 (ClientApiFixture), then 012 built by its own Program (the host is taken
/// when Program builds it, as WebApplicationFactory does for web programs) with the addresses of 027 and
/// the ship API, and started. The scheduled triggers stay, but the tests run jobs through the scheduler
/// and wait for that run.
/// </summary>
public class WorkerFixture : ClientApiFixture, IAsyncLifetime
{
    private IHost _worker;

    public IScheduler Scheduler { get; private set; }
    public JobRecorder Runs { get; } = new();
    public ConcurrentQueue<string> ConnectedClients { get; } = new();
    public string DirectoryFile { get; } = Path.Combine(Path.GetTempPath(), $"ad-{Guid.NewGuid():N}.json");
    protected virtual string ShipApiGrpcAddress => $"http://localhost:{TestRun.FreePort()}";

    /// <summary>What the cloud holds for GarratoDorranoOnPrem before 012 starts (null: nothing).</summary>
    protected virtual object InitialConfig => null;

    public new async Task InitializeAsync()
    {
        await base.InitializeAsync();
        if (InitialConfig != null) await PutConfig(InitialConfig);
        await BeforeWorkerStart();

        Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_FILE", DirectoryFile);
        SqliteConnection.ClearAllPools();
        File.Delete(ServiceConstants.DatabaseName);
        _worker = BuildWorker(new Dictionary<string, string>
        {
            ["ServiceAddressOptions:LinkClientAddress"] = ApiUrl.TrimEnd('/'),
            ["ServiceAddressOptions:ShipApiGrpcAddress"] = ShipApiGrpcAddress,
        });
        // the scheduler exists before the host starts it, so the recorder sees the first scheduled run too
        Scheduler = await _worker.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
        Scheduler.ListenerManager.AddJobListener(Runs);
        await _worker.StartAsync();
        await AfterWorkerStart();
    }

    protected virtual Task BeforeWorkerStart() => Task.CompletedTask;
    protected virtual Task AfterWorkerStart() => Task.CompletedTask;

    /// <summary>027 keeps the names of the programs that connect to its /clientLink hub here.</summary>
    protected override void ConfigureServices(IServiceCollection services) =>
        services.AddSingleton<INotificationHandler<ClientConnectedMessage>>(new ClientConnectedRecorder(ConnectedClients));

    /// <summary>Waits until 012's notification listener is connected to 027 and 027 to the cloud's LiveLink.</summary>
    public async Task WaitForNotifications()
    {
        await WaitForLiveLink();
        await WaitFor(() => Task.FromResult(ConnectedClients.Contains("GarratoDorranoOnPrem.Client")), 40);
    }

    public virtual new async Task DisposeAsync()
    {
        await _worker.StopAsync();
        _worker.Dispose();
        SqliteConnection.ClearAllPools();
        File.Delete(DirectoryFile);
        await base.DisposeAsync();
    }

    /// <summary>Puts the GarratoDorranoOnPrem configuration into the cloud, encrypted as the platform sends it.</summary>
    public Task PutConfig(object configs) =>
        Cloud.PutAsync("stub/config/GarratoDorranoOnPrem",
            new StringContent(LanvoTec.Utils.CredentialEncryption.Encrypt(System.Text.Json.JsonSerializer.Serialize(configs))));

    public async Task<T> Db<T>(Func<BranoLinProvisioningContext, Task<T>> query)
    {
        using var scope = _worker.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<BranoLinProvisioningContext>();
        return await query(context);
    }

    /// <summary>Runs the job now and waits until that run ended.</summary>
    public async Task<JobRun> RunJob(string name)
    {
        var before = Runs.Count(name);
        await Scheduler.TriggerJob(new JobKey(name));
        return await Runs.WaitFor(name, before + 1);
    }

    private static IHost BuildWorker(Dictionary<string, string> settings)
    {
        IHost host = null;
        using var subscription = DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
        {
            if (listener.Name != "Microsoft.Extensions.Hosting") return;
            listener.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
            {
                if (e.Key == "HostBuilding" && e.Value is IHostBuilder builder)
                    builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(settings));
                if (e.Key == "HostBuilt" && host == null)
                {
                    host = (IHost)e.Value;
                    throw new HostTaken();
                }
            }));
        }));
        try
        {
            typeof(GetConfigJob).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]);
        }
        catch (TargetInvocationException e) when (e.InnerException is HostTaken)
        {
        }
        return host ?? throw new InvalidOperationException("012's Program built no host");
    }

    private sealed class HostTaken : Exception;

    private sealed class ClientConnectedRecorder(ConcurrentQueue<string> names) : INotificationHandler<ClientConnectedMessage>
    {
        public Task Handle(ClientConnectedMessage notification, CancellationToken cancellationToken)
        {
            names.Enqueue(notification.ClientName);
            return Task.CompletedTask;
        }
    }

    private sealed class Observer<T>(Action<T> onNext) : IObserver<T>
    {
        public void OnNext(T value) => onNext(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}

public record JobRun(string Job, string TriggerGroup, DateTimeOffset Fired, DateTimeOffset? Scheduled, DateTimeOffset Ended, Exception Error);

/// <summary>Keeps every job run the scheduler finished.</summary>
public class JobRecorder : IJobListener
{
    private readonly ConcurrentQueue<JobRun> _runs = new();

    public string Name => "test-recorder";
    public IReadOnlyList<JobRun> Of(string job) => _runs.Where(r => r.Job == job).ToList();
    public int Count(string job) => Of(job).Count;

    public async Task<JobRun> WaitFor(string job, int count, int seconds = 60)
    {
        await ClientApiFixture.WaitFor(() => Task.FromResult(Count(job) >= count), seconds);
        return Of(job)[count - 1];
    }

    public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken ct = default) => Task.CompletedTask;
    public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken ct = default) => Task.CompletedTask;

    public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken ct = default)
    {
        _runs.Enqueue(new JobRun(context.JobDetail.Key.Name, context.Trigger.Key.Group, context.FireTimeUtc,
            context.ScheduledFireTimeUtc, DateTimeOffset.UtcNow, jobException));
        return Task.CompletedTask;
    }
}
