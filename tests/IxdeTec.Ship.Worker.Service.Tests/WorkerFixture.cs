/*
 * Runs the ship worker service end to end for the worker test suite, then gives the tests a
 * service provider built from the worker's own assembly. BeforeStart, an override of the base
 * fixture, prepares a private database, an SMTP receiver, the DataDir folders, and the rows and
 * files each job works on. InitializeAsync copies the worker's build output to a temp folder and
 * starts it with environment overrides. It then waits on database rows, cloud requests and a file
 * for the jobs' results, requests the worker's logs, and kills it. DisposeAsync stops what
 * remains, stops the database and deletes the temp root.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;
using IxdeTec.Ship.Common.Mediation;
using IxdeTec.Ship.Common.Oracle;
using IxdeTec.Ship.Worker.Service.Infrastructure;
using IxdeTec.Ship.Worker.Service.Services.LinkIntegration;
using LanvoTec.Client.API.Tests;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using SmtpServer;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace IxdeTec.Ship.Worker.Service.Tests;

/// <summary>
/// The ship worker as README starts it: its own ship database cluster (stubs/ShipDatabase/start.sh
/// on a free port, so its mail sorting never takes another suite's pending mail), the cloud stand-in
/// and 027, then the worker's apphost from a folder of this run with its DataDir, mail store and an
/// SMTP relay receiver (the SmtpServer package) on loopback. The input for every job is made before
/// the start; the fixture waits until the mail is sorted and the jobs due one minute after the start
/// have written their results, asks the worker's logs through LiveLink, then stops the worker.
/// </summary>
public class WorkerFixture : ClientApiFixture, IAsyncLifetime
{
    /// <summary>
    /// Killed at the end of InitializeAsync once its results are in, and again in DisposeAsync if
    /// it is still running.
    /// </summary>
    private Process _worker;
    /// <summary>
    /// Cancelled in DisposeAsync to stop the SMTP server started in BeforeStart.
    /// </summary>
    private readonly CancellationTokenSource _smtpStop = new();

    /// <summary>
    /// The per-run folder is named with eight hex characters of a new Guid, so parallel runs do not
    /// share files. Every path below lives under it, and DisposeAsync deletes it.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ship-worker-tests-" + Guid.NewGuid().ToString("N")[..8]);
    public string DataDir => Path.Combine(Root, "DataDir");
    /// <summary>
    /// The trailing slash lets relative locations such as dup/d1.eml be appended directly.
    /// </summary>
    public string MailStore => Path.Combine(Root, "mailstore") + "/";
    public string WorkerDir => Path.Combine(Root, "worker");
    public string DbDir => Path.Combine(Root, "db");
    public int DbPort { get; } = TestRun.FreePort();
    public int SmtpPort { get; } = TestRun.FreePort();
    /// <summary>
    /// Each message the SMTP receiver accepts, as its recipient line, a newline and the raw
    /// message.
    /// </summary>
    public ConcurrentQueue<string> Relayed { get; } = new();
    /// <summary>
    /// Set by the log poll in InitializeAsync to the cloud's recorded log uploads.
    /// </summary>
    public JsonArray LogUploads { get; private set; }
    public IServiceProvider WorkerServices { get; private set; }

    protected override async Task BeforeStart()
    {
        Directory.CreateDirectory(Root);
        // The database comes first, because every Db call below needs it.
        await TestRun.StartShipDatabase(DbPort, DbDir);

        var smtpServices = new SmtpServer.ComponentModel.ServiceProvider();
        smtpServices.Add(new RelayStore(Relayed));
        var smtp = new SmtpServer.SmtpServer(new SmtpServerOptionsBuilder().ServerName("localhost").Port(SmtpPort).Build(), smtpServices);
        // The returned task is discarded so the server keeps listening while setup continues;
        // cancelling _smtpStop ends it.
        _ = smtp.StartAsync(_smtpStop.Token);

        foreach (var dir in new[] { "smtp/indir", "smtp/forward", "smtp/backup/old", "Web/Root/Ship/Services/Webmail/config" })
            Directory.CreateDirectory(Path.Combine(DataDir, dir));
        await File.WriteAllTextAsync(Path.Combine(DataDir, "smtp/backup/old/1.eml"), "x");
        // Points the vessel's SMTP relay at the loopback receiver, so relayed mail lands in
        // Relayed.
        await Db("UPDATE DV_VESSEL SET VES_SMTPRELAYSUPPORT = 1, VES_SMTPFORWARDHOST = '127.0.0.1', VES_SMTPFORWARDPORT = @SmtpPort", new { SmtpPort });
        // DeleteDuplicateMailsCommand joins host path and location with no separator.
        await Db("UPDATE DV_FILESTORAGEHOST SET FSH_HOSTPATH = @MailStore", new { MailStore });

        // MailSorterJob: the way 028's AddNewPendingMail writes them, files with the Garrato headers.
        await PendingMail("m1", "crew@ship.example", "admin@ship.example,friend@shore.example", "Crew to admin and shore", "Hello admin, caf\u00e9.");
        await PendingMail("m2", "captain@ship.example", "friend@shore.example", "Noon position", "Position 10N 20W.");
        // A 12000-character body gives the sorter a large message.
        await PendingMail("m3", "captain@ship.example", "friend@shore.example", "Big report", new string('x', 12000));
        // With no from or recipients, PendingMail leaves out the routing headers and falls back to
        // default From and To addresses.
        await PendingMail("m4", null, null, "No routing headers", "Body");

        // MailStorageCleanupService: two stored copies of one message.
        Directory.CreateDirectory(MailStore + "dup");
        // StorageStatisticsJob counts whole megabytes.
        await File.WriteAllBytesAsync(MailStore + "archive.bin", new byte[3 << 20]);
        // Both files carry the same Message-ID, and the rows below register each of them. The
        // archive above is 3 << 20 = 3145728 bytes, exactly 3 MB.
        foreach (var name in new[] { "d1.eml", "d2.eml" })
            await File.WriteAllTextAsync(MailStore + "dup/" + name, "Subject: dup\r\nMessage-ID: <dup@ship.example>\r\n\r\nsame\r\n");
        // Both IMAP message rows share message id, subject and sent time and point at the two
        // files, giving the duplicate cleanup one pair.
        await Db("""
                 INSERT INTO DV_FILESTORAGE (FIS_FILESTORAGEID, FSH_FILESTORAGEHOSTID, FIS_LOCATION, FIS_SIZE, FIS_CREATED)
                 VALUES (9001, 1, 'dup/d1.eml', 48, now()), (9002, 1, 'dup/d2.eml', 48, now());
                 INSERT INTO DV_IMAPMESSAGE (IMM_IMAPMESSAGEID, FIS_FILESTORAGEID, IMM_MESSAGEID, IMM_SUBJECT, IMM_SENT)
                 VALUES (9001, 9001, '<dup@ship.example>', 'dup', '2026-12-01 10:00'), (9002, 9002, '<dup@ship.example>', 'dup', '2026-12-01 10:00');
                 """);

        // DisableRoleAppPasswordJob: the admin (7000000001) has no hire; the captain (seeded row) has.
        await Db("""
                 INSERT INTO DV_ROLEAPPPASSWORD (RAP_ROLEAPPPASSWORDID, VES_VESSELID, USR_USERID_CREATOR, USR_USERID_TARGET, RAP_PASSWORD, RAP_CREATED_AT, RAP_DELETED_AT)
                 VALUES (7000000101, 7, 7000000001, 7000000002, 'x', now(), NULL), (7000000102, 7, 7000000001, 7000000002, 'x', now(), '2026-01-01')
                 """);
    }

    public new async Task InitializeAsync()
    {
        // The base fixture is initialized first, since Api and ApiUrl are used right after.
        await base.InitializeAsync();
        // Link 14.2 as 008's version report gives it to 027.
        (await Api.PutAsJsonAsync("service/info", new { ServiceName = "LanvoTec", Version = "14.2.0", AssemblyProductVersion = "14.2.0" })).EnsureSuccessStatusCode();

        var bin = TestRun.ProgramFolder("021_IxdeTecShipWorkerService");
        // Copying bin/. moves the folder's contents, hidden files included, so the worker runs
        // from a folder of this run.
        await TestRun.Run("cp", $"-r {bin}/. {WorkerDir}");
        // What an earlier start from the build folder left there belongs to that start.
        File.Delete(Path.Combine(WorkerDir, "cleanupJob.json"));
        // Removing a copied logs folder leaves only this run's output in it.
        if (Directory.Exists(Path.Combine(WorkerDir, "logs"))) Directory.Delete(Path.Combine(WorkerDir, "logs"), true);
        var start = new ProcessStartInfo(Path.Combine(WorkerDir, "IxdeTec.Ship.Worker.Service"))
        {
            WorkingDirectory = WorkerDir, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Double underscores in environment names map to configuration sections, so these override
        // OracleSettings:Port and ServiceAddressOptions:LinkClientAddress.
        start.Environment["OracleSettings__Port"] = DbPort.ToString();
        start.Environment["ServiceAddressOptions__LinkClientAddress"] = ApiUrl.TrimEnd('/');
        start.Environment["DataDir"] = DataDir;
        _worker = Process.Start(start);
        // Both streams are redirected and drained with empty handlers, so the child does not block
        // on a full pipe.
        _worker.OutputDataReceived += (_, _) => { };
        _worker.ErrorDataReceived += (_, _) => { };
        _worker.BeginOutputReadLine();
        _worker.BeginErrorReadLine();

        // Mail sorted, the hosted services and the three jobs due a minute after the start done.
        await WaitFor(async () =>
            await Scalar<long>("SELECT count(*) FROM DV_PENDINGMAIL WHERE PEM_STATUS = 0") == 0
            && await Scalar<long>("SELECT count(*) FROM DV_STORAGESTATISTICS") > 0
            && await Scalar<long>("SELECT count(*) FROM DV_ROLEAPPPASSWORD WHERE RAP_ROLEAPPPASSWORDID = 7000000101 AND RAP_DELETED_AT IS NOT NULL") > 0
            && (await CloudRequests("/v1/LinkIntegration")).Count > 0
            && File.Exists(Path.Combine(WorkerDir, "cleanupJob.json")), 150);

        await WaitForLiveLink();
        // Start one hour back with a length of two hours covers the whole run around now.
        var request = new { ServiceName = "IxdeTec.Ship.Worker.Service", Start = DateTimeOffset.UtcNow.AddHours(-1), Length = TimeSpan.FromHours(2) };
        await PushLiveLink("RetrieveLogs", System.Text.Json.JsonSerializer.Serialize(request));
        // LogUploads is reassigned on each round until one upload's body mentions
        // MailStorageCleanupService.
        await WaitFor(async () => (LogUploads = await CloudRequests("clientLogs/publish"))
            .Any(u => u!["body"]!.GetValue<string>().Contains("MailStorageCleanupService")));

        _worker.Kill();
        // Waiting for exit ensures the worker is gone before the tests use the same database and
        // folders.
        await _worker.WaitForExitAsync();

        // The daily jobs run here through the worker's own handlers, on the same database and folders.
        Utils.ConfiguredDataDir = DataDir;
        // The copied appsettings.json is layered with in-memory overrides for the database port
        // and DataDir, the same values the process got through its environment.
        var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(WorkerDir, "appsettings.json"))
            .AddInMemoryCollection(new Dictionary<string, string> { ["OracleSettings:Port"] = DbPort.ToString(), ["DataDir"] = DataDir })
            .Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging();
        // Handlers come from the worker assembly and from the assembly holding IDispatcher, so
        // tests can dispatch the worker's own commands.
        services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblies(typeof(Utils).Assembly, typeof(IDispatcher).Assembly));
        services.AddDispatcher(typeof(Utils).Assembly);
        services.AddOracleSupport(configuration);
        // The client service talks to clientLink on this run's ApiUrl.
        services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(c => c.BaseAddress = new Uri(ApiUrl + "clientLink"));
        services.AddHttpClient<IClientPublicApiService, ClientPublicApiService>();
        services.AddScoped<ILinkWindowsProcessManager, LinkWindowsProcessManager>();
        services.AddSingleton<LinkActivationCodeCache>();
        services.AddSingleton<ClientPublicApiServerUrlCache>();
        WorkerServices = services.BuildServiceProvider();
    }

    public new async Task DisposeAsync()
    {
        // The property pattern skips Kill when the process was never started or has already
        // exited, as it has after a complete InitializeAsync.
        if (_worker is { HasExited: false }) _worker.Kill();
        await _smtpStop.CancelAsync();
        await base.DisposeAsync();
        // The database stops before the root is deleted, since DbDir lies under Root.
        await TestRun.StopShipDatabase(DbDir);
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// Every call makes a new connection to this run's database; Db and Scalar dispose it when
    /// done.
    /// </summary>
    public NpgsqlConnection Connection() =>
        new($"Host=127.0.0.1;Port={DbPort};Database=shipdb;Username=g4vessel;Password=g4vessel");

    public async Task Db(string sql, object param = null)
    {
        await using var connection = Connection();
        await connection.ExecuteAsync(sql, param);
    }

    public async Task<T> Scalar<T>(string sql, object param = null)
    {
        await using var connection = Connection();
        return await connection.ExecuteScalarAsync<T>(sql, param);
    }

    public string PendingFile(string name) => Path.Combine(Root, "pending", name + ".eml");

    private async Task PendingMail(string name, string from, string recipients, string subject, string body)
    {
        Directory.CreateDirectory(Path.Combine(Root, "pending"));
        // Without a from address both routing headers are left out together.
        var headers = from == null ? "" : $"Garrato-From: {from}\r\nGarrato-Recipients: {recipients}\r\n";
        // Written as Latin-1, so the é in m1's body is one byte in the file.
        await File.WriteAllTextAsync(PendingFile(name), headers +
            $"From: {from ?? "someone@ship.example"}\r\nTo: {recipients ?? "admin@ship.example"}\r\nSubject: {subject}\r\n" +
            $"Message-ID: <{name}@ship.example>\r\nMIME-Version: 1.0\r\nContent-Type: multipart/alternative; boundary=\"b1\"\r\n\r\n" +
            $"--b1\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n{body}\r\n--b1\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<p>{body}</p>\r\n--b1--\r\n",
            System.Text.Encoding.Latin1);
        // PEM_SIZE is the written file's length on disk; status 0 is what the wait in
        // InitializeAsync counts down to zero.
        await Db("""
                 INSERT INTO DV_PENDINGMAIL (PEM_PENDINGMAILID, VES_VESSELID, USR_USERID, PEM_FROM, PEM_TO, PEM_SUBJECT, PEM_TIME, PEM_SIZE,
                     PEM_STATUS, PEM_FILENAME, PEM_DUALOGMAILID, PEM_MIMEMESSAGEID)
                 VALUES (nextval('DV_PENDINGMAIL_SEQ'), 7, 7000000003, @From, @To, @Subject, now() AT TIME ZONE 'utc', @Size, 0, @File, @Name, @MessageId)
                 """, new { From = from ?? "someone@ship.example", To = recipients ?? "admin@ship.example", Subject = subject,
            Size = new FileInfo(PendingFile(name)).Length, File = PendingFile(name), Name = name, MessageId = $"<{name}@ship.example>" });
    }

}

/// <summary>The SMTP relay receiver: keeps each message it is sent, after a line with its envelope recipients.</summary>
public class RelayStore(ConcurrentQueue<string> relayed) : MessageStore
{
    public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        // The envelope recipients are joined with commas, followed by a newline and the raw
        // message decoded as UTF-8; returning Ok accepts the message.
        relayed.Enqueue(string.Join(",", transaction.To.Select(to => to.AsAddress())) + "\n" + System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
        return Task.FromResult(SmtpResponse.Ok);
    }
}
