using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using LanvoTec.Client.API.HostedServices.CarrierDetection;
using LanvoTec.Client.API.Tests;
using Microsoft.Extensions.DependencyInjection;

namespace MidaTec.Tests;

/// <summary>
/// The cloud stand-in and 027 (ClientApiFixture) with two carriers, A and B, in the cloud's
/// installation info. Nothing listens on their addresses, so 027's own detection finds none and
/// stays on "Unknown"; tests switch the active carrier through 027's CarrierDetectionContainer,
/// which is what the detection announces through.
/// </summary>
public class LinkTransferFixture : ClientApiFixture
{
    public Guid CarrierA { get; } = Guid.NewGuid();
    public Guid CarrierB { get; } = Guid.NewGuid();

    protected override async Task BeforeStart()
    {
        foreach (var (provider, name) in new[] { (CarrierA, "Sat A"), (CarrierB, "Sat B") })
        {
            var carrier = new
            {
                Id = Guid.NewGuid(),
                OrgUnitId = Guid.NewGuid(),
                Created = DateTimeOffset.UtcNow,
                Provider = new
                {
                    Id = provider,
                    Owner = Guid.NewGuid(),
                    ProviderName = name,
                    CarrierType = new { Id = Guid.NewGuid(), Type = "VSAT" },
                    IpAndPort = new { Id = Guid.NewGuid(), Ip = "127.0.0.1", Port = TestRun.FreePort() }
                }
            };
            (await Cloud.PutAsJsonAsync($"stub/installations/{Identity}/carriers", carrier)).EnsureSuccessStatusCode();
        }
    }

    public CarrierDetectionContainer Carriers => Services.GetRequiredService<CarrierDetectionContainer>();

    /// <summary>009 started as README does, in its own folder, with 027 as its LanvoTec client.</summary>
    public async Task<LinkTransferProcess> StartLinkTransfer(string folder) =>
        await new LinkTransferProcess(folder, ApiUrl).Start();

    /// <summary>027 announces the carrier (Guid.Empty: unknown); waits until 009 has it.</summary>
    public async Task SetCarrier(LinkTransferProcess linkTransfer, Guid carrier)
    {
        await WaitFor(() => Task.FromResult(Carriers.GetAll().Count() == 2));
        var seen = linkTransfer.Output.Count;
        await (carrier == Guid.Empty ? Carriers.SetUnknownCarrier() : Carriers.SetActiveCarrier(carrier, carrier == CarrierA ? "Sat A" : "Sat B"));
        await linkTransfer.WaitForOutput($"current carrier: {carrier}", seen);
        // The worker may still be waiting on the previous carrier's queue, for at most 500 ms.
        await Task.Delay(1000);
    }

    /// <summary>What the cloud stand-in received on the Link Transfer WebSocket for a topic.</summary>
    public async Task<JsonArray> Received(string topic) =>
        (await Cloud.GetFromJsonAsync<JsonArray>("stub/linktransfer?topic=" + Uri.EscapeDataString(topic)))!;

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "linktransfer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}

public sealed class LinkTransferProcess : IDisposable
{
    private readonly string _folder;
    private readonly string _shipClientUrl;
    private Process _process;

    public ConcurrentQueue<string> Output { get; } = new();
    public HttpClient Http { get; private set; }

    public LinkTransferProcess(string folder, string shipClientUrl)
    {
        _folder = folder;
        _shipClientUrl = shipClientUrl.TrimEnd('/');
    }

    public async Task<LinkTransferProcess> Start()
    {
        var bin = TestRun.ProgramFolder("009_MidaTec");
        File.Copy(Path.Combine(bin, "appsettings.json"), Path.Combine(_folder, "appsettings.json"), true);
        var url = $"http://localhost:{TestRun.FreePort()}/";
        var start = new ProcessStartInfo("dotnet", [Path.Combine(bin, "MidaTec.dll"), "--console"])
        {
            WorkingDirectory = _folder,
            RedirectStandardOutput = true,
        };
        start.Environment["Kestrel__Endpoints__Http__Url"] = url;
        start.Environment["ShipClientUrl"] = _shipClientUrl;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        Http = new HttpClient { BaseAddress = new Uri(url) };
        // The first cleanup, a second after the start, rebuilds the queues from the journals.
        await ClientApiFixture.WaitFor(() => Task.FromResult(Output.Any(line => line.Contains("Cleanup took"))), 60);
        return this;
    }

    public Task WaitForOutput(string text, int skip = 0) =>
        ClientApiFixture.WaitFor(() => Task.FromResult(Output.Skip(skip).Any(line => line.Contains(text))));

    /// <summary>POST api/transfertask with the version, topic and MIME headers and any others given.</summary>
    public async Task<HttpResponseMessage> Post(string topic, string mime, byte[] payload, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "api/transfertask") { Content = new ByteArrayContent(payload) };
        request.Headers.Add("Garrato-Transfer-Version", "1");
        request.Headers.Add("Garrato-Transfer-Topic", topic);
        request.Headers.Add("Garrato-Transfer-MIME", mime);
        foreach (var (name, value) in headers)
        {
            request.Headers.Remove(name);
            if (value != null) request.Headers.Add(name, value);
        }
        return await Http.SendAsync(request);
    }

    public async Task<Guid> PostTask(string topic, string mime, byte[] payload, params (string Name, string Value)[] headers)
    {
        var response = await Post(topic, mime, payload, headers);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Guid>();
    }

    public Task<string> Status(Guid id) => Http.GetStringAsync("api/transfertask/" + id);

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    /// <summary>Stops it as the service manager or Ctrl+C would (SIGTERM); returns how long the exit took.</summary>
    public async Task<TimeSpan> Stop()
    {
        var watch = Stopwatch.StartNew();
        kill(_process.Id, 15);
        await _process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        return watch.Elapsed;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
