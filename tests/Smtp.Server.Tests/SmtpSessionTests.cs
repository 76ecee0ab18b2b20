// The tests share 001's output folder (MimeMessages/, which each start cleans up): one at a time
// (the assembly's CollectionBehavior comes with the linked BranoLin/IdentityProviderFixture.cs).

namespace Smtp.Server.Tests;

/// <summary>
/// The session rules that need no Ship API: 001 runs without one, listening on the port the
/// system gives it.
/// </summary>
public class SmtpSessionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own 001. That 001 has a 2-second
    /// idle timeout and a Ship API address on a free port where nothing listens.
    /// </summary>
    private readonly SmtpServerProcess _server = new(new()
    {
        ["SmtpServerOptions__ConnectionTimeoutInSeconds"] = "2",
        ["ServiceAddressOptions__ShipApiGrpcAddress"] = $"http://127.0.0.1:{TestRun.FreePort()}",
    });

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task Greeting_hello_order_rules_and_quit()
    {
        // With no port given, this waits until 001 listens on exactly one port and uses that port.
        await _server.WaitForListening();
        using var client = _server.Connect();

        Assert.Equal("220 Smtp.Server", await client.ReadLine());
        // Before any HELO or EHLO, MAIL is out of sequence; both EHLO and HELO work. DATA and RCPT
        // still need MAIL first, and unknown verbs and malformed AUTH arguments get 500 replies.
        Assert.Equal("503 Bad sequence of commands", await client.Send("MAIL FROM:<crew@ship.example>"));
        Assert.Equal("250 AUTH PLAIN XOAUTH2", await client.Send("EHLO client.example"));
        Assert.Equal("250 Smtp.Server", await client.Send("HELO client.example"));
        Assert.Equal("503 Bad sequence of commands", await client.Send("DATA"));
        Assert.Equal("503 Bad sequence of commands", await client.Send("RCPT TO:<office@shore.example>"));
        Assert.Equal("500 Syntax error, command unrecognized", await client.Send("VRFY crew"));
        Assert.Equal("500 5.5.2 Error: bad syntax", await client.Send("AUTH PLAIN"));
        Assert.Equal("500 5.5.2 Error: bad syntax", await client.Send("AUTH PLAIN not-base64!"));
        Assert.Equal("221 2.0.0 Bye", await client.Send("QUIT"));
        // After the 221 the server closes the connection, so the next read yields null.
        Assert.Null(await client.ReadLine());
    }

    [Fact]
    public async Task An_idle_connection_is_closed_after_the_timeout()
    {
        await _server.WaitForListening();
        using var client = _server.Connect();
        Assert.Equal("220 Smtp.Server", await client.ReadLine());
        Assert.Equal("250 Smtp.Server", await client.Send("HELO client.example"));

        var idle = System.Diagnostics.Stopwatch.StartNew();
        // Null means 001 closed the idle connection. The 1.5 to 10 second range around the
        // 2-second timeout allows for timing slack.
        Assert.Null(await client.ReadLine());
        Assert.InRange(idle.Elapsed.TotalSeconds, 1.5, 10);
    }
}

public class SmtpCleanupTests
{
    [Fact]
    public async Task The_start_empties_the_temporary_mime_folder()
    {
        // A file planted in MimeMessages/Temp of 001's shared output folder before start must be
        // gone shortly afterwards.
        var stale = Path.Combine(SmtpServerProcess.OutputFolder(), "MimeMessages", "Temp", "stale.mim");
        Directory.CreateDirectory(Path.GetDirectoryName(stale));
        File.WriteAllText(stale, "Subject: left over\r\n\r\n");
        using var server = new SmtpServerProcess(new()
        {
            ["ServiceAddressOptions__ShipApiGrpcAddress"] = $"http://127.0.0.1:{TestRun.FreePort()}",
        });
        await server.WaitForListening();
        // Polls up to 50 times at 100 ms, about 5 seconds, since the removal may finish after the
        // socket starts listening.
        for (var i = 0; i < 50 && File.Exists(stale); i++) await Task.Delay(100);
        Assert.False(File.Exists(stale));
    }
}
