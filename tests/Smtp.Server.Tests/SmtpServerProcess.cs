using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Smtp.Server.Tests;

/// <summary>
/// 001 started from its own output folder as README starts it, with settings given as environment
/// variables. Kestrel listens where the Ship API's KestrelPort tells it, else on a port the system
/// picks (http://*:0); the port is read from the process's listening socket.
/// </summary>
public sealed class SmtpServerProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string Folder { get; }
    public int Port { get; private set; }
    public string Output { get { lock (_output) return _output.ToString(); } }

    public SmtpServerProcess(Dictionary<string, string> settings)
    {
        Folder = OutputFolder();
        var start = new ProcessStartInfo(Path.Combine(Folder, "Smtp.Server"))
        {
            WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var (key, value) in settings) start.Environment[key] = value;
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>Waits until the server listens (on <paramref name="port"/> where given).</summary>
    public async Task WaitForListening(int? port = null, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            var listening = ListeningPorts(_process.Id);
            if (port == null ? listening.Count == 1 : listening.Contains(port.Value))
            {
                Port = port ?? listening[0];
                return;
            }
            await Task.Delay(200);
        }
        throw new TimeoutException("001 does not listen" + (port == null ? "" : " on " + port) + ":\n" + Output);
    }

    public SmtpClientConnection Connect() => new(Port);

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }

    /// <summary>TCP ports the process listens on, from /proc (its socket inodes in the LISTEN rows).</summary>
    private static List<int> ListeningPorts(int pid)
    {
        var inodes = new HashSet<string>();
        foreach (var fd in Directory.GetFiles($"/proc/{pid}/fd"))
        {
            var target = new FileInfo(fd).LinkTarget;
            if (target != null && target.StartsWith("socket:[")) inodes.Add(target[8..^1]);
        }
        return new[] { "tcp", "tcp6" }
            .SelectMany(f => File.ReadAllLines($"/proc/{pid}/net/{f}").Skip(1))
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(c => c[3] == "0A" && inodes.Contains(c[9]))
            .Select(c => Convert.ToInt32(c[1].Split(':')[1], 16))
            .Distinct().ToList();
    }

    /// <summary>001's output folder, of the configuration the tests are built in.</summary>
    public static string OutputFolder() => TestRun.ProgramFolder("001_SmtpServer");
}

/// <summary>An SMTP client speaking one line and reading one reply line at a time.</summary>
public sealed class SmtpClientConnection : IDisposable
{
    private readonly TcpClient _client;
    private readonly StreamReader _reader;
    private readonly Stream _stream;

    public SmtpClientConnection(int port)
    {
        _client = new TcpClient("127.0.0.1", port);
        _stream = _client.GetStream();
        _reader = new StreamReader(_stream, Encoding.ASCII);
    }

    public Task<string> ReadLine() => _reader.ReadLineAsync();

    public async Task<string> Send(string line)
    {
        await SendRaw(line + "\r\n");
        return await ReadLine();
    }

    public async Task SendRaw(string text) => await _stream.WriteAsync(Encoding.ASCII.GetBytes(text));

    public void Dispose() => _client.Dispose();
}
