// Stand-in for the ship's IMAP backup/restore service ("startpack"), which 028's IMAP handlers reach
// over plain text lines on TCP (TelnetSettings: 127.0.0.1, port 4535). A backup is a zip archive of
// the files of the IMAP store (each DV_FILESTORAGEHOST host path of the ship database) written to the
// backup folder; a restore writes an archive's files back to their host paths. Each finished job is
// reported in DV_STARTPACKREPORT (type 1 backup, 2 restore; status 0 success, 1 failure), which
// BackupInfo and Backup/History read. One job at a time.
//
// Requests, one line each, each answered with one line:
//   BACKUP          -> OK <id> | ERROR <reason>
//   RESTORE <path>  -> OK <id> | ERROR <reason>
//   STATE           -> STATE <backup running 0|1> <restore running 0|1> <restore progress 0-100>
//   PROGRESS        -> PROGRESS <id> <current archive> <total archives> <progress 0-100> <total messages> <message>
//   LIST            -> FILES <archive path>\t<archive path>...
// Usage: dotnet StartPack.dll [--port 4535] [--backup-dir backup] [--db <Npgsql connection string>]
//        (the default database is the ship database stand-in on 127.0.0.1:$SHIPDB_PORT, 5433 by default)
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Npgsql;

var port = 4535;
var backupDir = Path.GetFullPath("backup");
var db = $"Host=127.0.0.1;Port={Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433"};Database=shipdb;Username=g4vessel;Password=g4vessel;SearchPath=g4vessel";
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--backup-dir": backupDir = Path.GetFullPath(args[i + 1]); break;
        case "--db": db = args[i + 1]; break;
    }
}
Directory.CreateDirectory(backupDir);
var service = new StartPack(db, backupDir);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"StartPack on 127.0.0.1:{port}, backups in {backupDir}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => service.Serve(client));
}

class StartPack(string db, string backupDir)
{
    private readonly object _lock = new();
    private Task _job = Task.CompletedTask;
    private bool _backup, _restore;
    private long _id, _current, _total, _messages, _progress;
    private string _message = "";

    public async Task Serve(TcpClient client)
    {
        using var _ = client;
        using var reader = new StreamReader(client.GetStream());
        await using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        while (await reader.ReadLineAsync() is { } line)
        {
            var (verb, argument) = line.IndexOf(' ') is var space and > 0 ? (line[..space], line[(space + 1)..]) : (line, "");
            await writer.WriteLineAsync(verb.ToUpperInvariant() switch
            {
                "BACKUP" => Start(true, null),
                "RESTORE" => Start(false, argument),
                "STATE" => Lock(() => $"STATE {(_backup ? 1 : 0)} {(_restore ? 1 : 0)} {_progress}"),
                "PROGRESS" => Lock(() => $"PROGRESS {_id} {_current} {_total} {_progress} {_messages} {_message}"),
                "LIST" => "FILES " + string.Join('\t', Directory.GetFiles(backupDir, "*.zip").Order()),
                _ => "ERROR unknown request " + verb
            });
        }
    }

    private string Lock(Func<string> f) { lock (_lock) return f(); }

    private string Start(bool backup, string archive)
    {
        lock (_lock)
        {
            if (_backup || _restore) return "ERROR a backup or restore is running";
            if (!backup && !File.Exists(archive)) return "ERROR no archive " + archive;
            using var connection = Open();
            using var next = new NpgsqlCommand("SELECT COALESCE(MAX(SPR_STARTPACKREPORTID), 0) + 1 FROM DV_STARTPACKREPORT", connection);
            _id = Convert.ToInt64(next.ExecuteScalar());
            (_backup, _restore, _current, _total, _messages, _progress, _message) = (backup, !backup, 0, 1, 0, 0, "");
            var id = _id;
            _job = Task.Run(() => Run(id, backup, archive));
            return $"OK {id}";
        }
    }

    private NpgsqlConnection Open()
    {
        var connection = new NpgsqlConnection(db);
        connection.Open();
        return connection;
    }

    /// <summary>The IMAP store's host paths by host id.</summary>
    private Dictionary<long, string> Hosts()
    {
        using var connection = Open();
        using var command = new NpgsqlCommand("SELECT FSH_FILESTORAGEHOSTID, FSH_HOSTPATH FROM DV_FILESTORAGEHOST WHERE FSH_HOSTPATH IS NOT NULL", connection);
        using var reader = command.ExecuteReader();
        var hosts = new Dictionary<long, string>();
        while (reader.Read()) hosts[reader.GetInt64(0)] = reader.GetString(1);
        return hosts;
    }

    private void Run(long id, bool backup, string archive)
    {
        var status = 1;
        long size = 0;
        try
        {
            var hosts = Hosts();
            if (backup)
            {
                archive = Path.Combine(backupDir, $"imap-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{id}.zip");
                using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                {
                    var files = hosts.SelectMany(h => Directory.Exists(h.Value)
                        ? Directory.GetFiles(h.Value, "*", SearchOption.AllDirectories).Select(f => (h.Key, Root: h.Value, File: f))
                        : []).ToList();
                    Set(files.Count, 0, "Backing up");
                    foreach (var (host, root, file) in files)
                    {
                        zip.CreateEntryFromFile(file, $"{host}/{Path.GetRelativePath(root, file).Replace('\\', '/')}");
                        Step(Path.GetFileName(file));
                    }
                }
            }
            else
            {
                using var zip = ZipFile.OpenRead(archive);
                var entries = zip.Entries.Where(e => e.Name != "").ToList();
                Set(entries.Count, 0, "Restoring");
                foreach (var entry in entries)
                {
                    var slash = entry.FullName.IndexOf('/');
                    var target = Path.GetFullPath(Path.Combine(hosts[long.Parse(entry.FullName[..slash])], entry.FullName[(slash + 1)..]));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, true);
                    Step(entry.Name);
                }
            }
            size = new FileInfo(archive).Length;
            status = 0;
            lock (_lock) _message = "Done";
        }
        catch (Exception e)
        {
            lock (_lock) _message = "Failed: " + e.Message;
        }
        finally
        {
            using var connection = Open();
            using var report = new NpgsqlCommand(@"INSERT INTO DV_STARTPACKREPORT (SPR_STARTPACKREPORTID, SPR_TIME, SPR_SIZE, SPR_TYPE, SPR_STATUS, SPR_FOLDER)
                VALUES ($1, (now() AT TIME ZONE 'UTC'), $2, $3, $4, $5)", connection);
            report.Parameters.AddWithValue(id);
            report.Parameters.AddWithValue(size);
            report.Parameters.AddWithValue(backup ? 1 : 2);
            report.Parameters.AddWithValue(status);
            report.Parameters.AddWithValue(backupDir);
            report.ExecuteNonQuery();
            lock (_lock) (_backup, _restore, _progress, _current) = (false, false, 100, 1);
        }
    }

    private long _done;

    private void Set(long messages, long progress, string message)
    {
        lock (_lock) (_messages, _progress, _message, _current, _done) = (messages, progress, message, 1, 0);
    }

    private void Step(string name)
    {
        lock (_lock)
        {
            _done++;
            _progress = Math.Min(99, _done * 100 / _messages);
            _message = name;
        }
    }
}
