/*
 * Builds a small generic host that runs the client-notification connection to the API's clientLink
 * route and records what MediatR publishes to the Recorder handler in a shared queue. The
 * constructor registers that queue as a singleton, so the Recorder found by assembly scanning
 * enqueues into the same instance the tests read. Start must be awaited before WaitFor: it starts
 * the host and returns only once a connection-opened notification has been recorded. DisposeAsync
 * stops the host before disposing it.
 */
using System.Collections.Concurrent;
using LanvoTec.ClientNotification;
using LanvoTec.Messages;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LanvoTec.Client.API.Tests;

/// <summary>
/// A local program as the suite builds one: 008's AddClientNotification connecting to 027's
/// /clientLink under a client name, with a handler that keeps what 008's listener publishes.
/// </summary>
public sealed class ClientListener : IAsyncDisposable
{
    private readonly IHost _host;

    public ConcurrentQueue<INotification> Received { get; } = new();

    public ClientListener(string apiUrl, string clientName)
    {
        _host = Host.CreateDefaultBuilder()
            .ConfigureServices(services =>
            {
                // Registering the property's own instance means the Recorder's constructor
                // receives this queue and not a new one.
                services.AddSingleton(Received);
                services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblyContaining<ClientListener>());
                services.AddClientNotification(o =>
                {
                    o.LanvoTecUrl = apiUrl + "clientLink";
                    o.ClientName = clientName;
                });
            })
            .Build();
    }

    public async Task<ClientListener> Start()
    {
        await _host.StartAsync();
        await ClientApiFixture.WaitFor(() => Task.FromResult(Received.OfType<LanvoTecConnectionOpened>().Any()));
        return this;
    }

    public Task<T> WaitFor<T>(Func<T, bool> match) where T : INotification
    {
        T found = default;
        // The poll lambda assigns found on the pass that matches. The continuation rethrows the
        // inner exception of a failed wait, not an AggregateException, and otherwise returns the
        // matched notification.
        return ClientApiFixture.WaitFor(() => Task.FromResult((found = Received.OfType<T>().FirstOrDefault(match)) != null))
            .ContinueWith(t => t.IsFaulted ? throw t.Exception!.InnerException! : found);
    }

    public async ValueTask DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
    }
}

/// <summary>
/// Implements four handler interfaces so that MediatR routes each of these notification types here,
/// and each one is only enqueued.
/// </summary>
public class Recorder(ConcurrentQueue<INotification> received) :
    INotificationHandler<LanvoTecNotification>, INotificationHandler<LanvoTecCarrierChanged>,
    INotificationHandler<LanvoTecLiveLinkStatus>, INotificationHandler<LanvoTecConnectionOpened>
{
    public Task Handle(LanvoTecNotification n, CancellationToken ct) => Keep(n);
    public Task Handle(LanvoTecCarrierChanged n, CancellationToken ct) => Keep(n);
    public Task Handle(LanvoTecLiveLinkStatus n, CancellationToken ct) => Keep(n);
    public Task Handle(LanvoTecConnectionOpened n, CancellationToken ct) => Keep(n);

    private Task Keep(INotification n)
    {
        received.Enqueue(n);
        return Task.CompletedTask;
    }
}
