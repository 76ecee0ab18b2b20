using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanvoTec.Client.API.Tests;

namespace LanvoTec.DesktopNotification.Tests;

/// <summary>
/// 007 started under Mono on an Xvfb desktop after 027, as README starts it; 018 as a process.
/// </summary>
public class DesktopNotificationTests(TrayDesktop desktop) : IClassFixture<TrayDesktop>
{
    /// <summary>
    /// Used both as the service name in the log request and as the live-link target.
    /// </summary>
    private const string Client = "LanvoTec.DesktopNotification";

    [Fact]
    public async Task TrayApp_puts_its_icon_in_the_tray_and_Exit_ends_it()
    {
        await using var app = await desktop.StartTrayApp();
        // The count must be exactly one, so this depends on earlier tests leaving the tray empty,
        // as the first test checks at its end.
        await ClientApiFixture.WaitFor(async () => await desktop.TrayIcons() == 1);

        // The icon is the tray's first slot (top left); the context menu opens at the pointer.
        await desktop.X("xdotool", "mousemove 12 12 click 3");
        // The menu counts as open once a window in the tree listing sits at 12,12, the point just
        // clicked.
        await ClientApiFixture.WaitFor(async () => (await desktop.X("xwininfo", "-root -tree")).Contains("+12+12  +12+12"));
        // Clicks a point inside the opened menu; the assertions below expect the process to end
        // cleanly after this.
        await desktop.X("xdotool", "mousemove 60 24 click 1");

        // The timeout is in milliseconds; false means the process still ran after 30 seconds.
        Assert.True(app.Process.WaitForExit(30000), "007 still runs after Exit");
        Assert.Equal(0, app.Process.ExitCode);
        Assert.Contains(app.Output, l => l.Contains("Stopping Application"));
        // The icon must also leave the tray, which keeps the count right for the next test.
        await ClientApiFixture.WaitFor(async () => await desktop.TrayIcons() == 0);
    }

    [Fact]
    public async Task Notification_posted_to_027_is_shown_with_the_icon_its_title_picks()
    {
        await using var app = await desktop.StartTrayApp();

        (await desktop.Api.Api.PostAsJsonAsync("notification", new { Title = "Garrato Link", Content = "2 files sent", Location = "https://portal.example/link" })).EnsureSuccessStatusCode();
        // WaitFor with a count returns the nth matching line in arrival order, so link, other and
        // the untitled toast are the first, second and third "Toast shown" lines.
        var link = await app.WaitFor("Toast shown");
        (await desktop.Api.Api.PostAsJsonAsync("notification", new { Title = "garrato link", Content = "other", Location = "not a uri" })).EnsureSuccessStatusCode();
        var other = await app.WaitFor("Toast shown", 2);
        (await desktop.Api.Api.PostAsJsonAsync("notification", new { Content = "untitled" })).EnsureSuccessStatusCode();
        // A post with no Title gives a toast with an empty title.
        Assert.StartsWith("Toast shown: title \"\", text \"untitled\"", await app.WaitFor("Toast shown", 3));

        // Logos are files under 007's working folder; the title match is exact, so a different case is unknown.
        Assert.StartsWith("Toast shown: title \"Garrato Link\", text \"2 files sent\", logo /", link);
        Assert.EndsWith("/icons/Link.ico, protocol https://portal.example/link", link);
        Assert.StartsWith("Toast shown: title \"garrato link\", text \"other\", logo /", other);
        // The lower-case title does not pick the first icon, and an invalid Location leaves the
        // protocol empty.
        Assert.EndsWith("/icons/Garrato.ico, protocol ", other);
        // Each of the three posts is logged once as it is received.
        Assert.Equal(3, app.Output.Count(l => l.Contains("Received publish desktop notification")));
    }

    [Fact]
    public async Task RetrieveLogs_uploads_the_tray_app_logs_and_SetLogLevel_quiets_it()
    {
        await using var app = await desktop.StartTrayApp();
        // The pushes below need the live link to be connected first.
        await desktop.Api.WaitForLiveLink();

        var request = new { ServiceName = Client, Start = DateTimeOffset.UtcNow.AddHours(-1), Length = TimeSpan.FromHours(2) };
        await desktop.Api.PushLiveLink("RetrieveLogs", JsonSerializer.Serialize(request), Client);
        await ClientApiFixture.WaitFor(async () => (await desktop.Api.CloudRequests("clientLogs/publish")).Count > 0, 60);
        var upload = JsonNode.Parse((await desktop.Api.CloudRequests("clientLogs/publish"))[0]!["body"]!.GetValue<string>())!;
        Assert.Equal(Client, upload["serviceName"]!.GetValue<string>());
        Assert.Contains(upload["logLines"]!.AsArray(), l => l!.GetValue<string>().Contains("Starting hosted service"));

        await desktop.Api.PushLiveLink("ClientAction.SetLogLevel", "{\"logLevel\":\"Warning\"}", Client);
        await app.WaitFor("Set loglevel to: Warning");
        (await desktop.Api.Api.PostAsJsonAsync("notification", new { Title = "Garrato Fetch", Content = "quiet" })).EnsureSuccessStatusCode();
        // Waiting for the toast ensures the handler has already run before the absence of its log
        // line is checked.
        await app.WaitFor("Toast shown");
        // The handler logs at Information before the stand-in shows the toast: now below the level.
        Assert.DoesNotContain(app.Output, l => l.Contains("Received publish desktop notification"));
    }

    [Fact]
    public void Launcher_stops_at_its_windows_version_check_here()
    {
        // Runs the launcher from the 018 build output with dotnet and checks only how it exits.
        var launcher = Path.Combine(TestRun.ProgramFolder("018_LanvoTecDesktopNotificationStart"), "LanvoTec.DesktopNotification.Startup.dll");
        using var process = Process.Start("dotnet", launcher)!;
        Assert.True(process.WaitForExit(30000));
        Assert.Equal(3, process.ExitCode);
    }
}
