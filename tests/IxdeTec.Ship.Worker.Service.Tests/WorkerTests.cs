/*
 * Checks what the worker service's jobs left in the ship database, the mail store and the data
 * folder, all reached through one WorkerFixture shared by the class. Several tests only read
 * results that are already in place when they start. Others send commands through the fixture's
 * worker services and then look at the folders. Changes to DV_VESSEL and to folders carry over to
 * later tests in the class. The last test drives JobFailureHandler by hand against a local Quartz
 * scheduler that is never started.
 */
using System.Collections.Specialized;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dapper;
using IxdeTec.Ship.Common.Mediation;
using IxdeTec.Ship.Worker.Service.Domain.LinkIntegration.Commands;
using IxdeTec.Ship.Worker.Service.Domain.Oracle.Commands;
using IxdeTec.Ship.Worker.Service.Domain.Pop.Commands;
using IxdeTec.Ship.Worker.Service.Domain.SmtpForward.Command;
using IxdeTec.Ship.Worker.Service.Jobs;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Triggers;
using Quartz.Spi;

namespace IxdeTec.Ship.Worker.Service.Tests;

/// <summary>
/// IClassFixture gives every test the same fixture instance, so database and file changes persist
/// between tests.
/// </summary>
public class WorkerTests(WorkerFixture fx) : IClassFixture<WorkerFixture>
{
    [Fact]
    public async Task MailSorterJob_delivers_on_board_queues_off_ship_mail_warns_of_too_large_and_fails_headerless_mail()
    {
        await using var db = fx.Connection();
        // m1: the admin gets it in IMAP (stored copy without the Garrato headers, body parts, inbox
        // with its UID sequence), in the POP3 drop folder and through the relay; the shore
        // recipient's copy waits for approval (the crew group needs it).
        var (location, fileStorageId, messageId) = await db.QuerySingleAsync<(string, long, long)>(
            "SELECT f.FIS_LOCATION, f.FIS_FILESTORAGEID, m.IMM_IMAPMESSAGEID FROM DV_IMAPMESSAGE m JOIN DV_FILESTORAGE f ON f.FIS_FILESTORAGEID = m.FIS_FILESTORAGEID WHERE m.IMM_MESSAGEID = '<m1@ship.example>'");
        // FIS_LOCATION is appended to MailStore by string concatenation, not Path.Combine.
        var stored = await File.ReadAllTextAsync(fx.MailStore + location);
        Assert.Contains("Subject: Crew to admin and shore", stored);
        Assert.DoesNotContain("Garrato-", stored);
        Assert.Equal(3, await db.ExecuteScalarAsync<long>("SELECT count(*) FROM DV_IMAPBODYPART WHERE IMM_IMAPMESSAGEID = @messageId", new { messageId }));
        // The message holds UID 1 in the inbox folder (IMF_INBOX = 1) of user 7000000001.
        Assert.Equal(1, await db.ExecuteScalarAsync<long>(
            "SELECT i.MIF_UID FROM DV_IMAPMSGINFOLDER i JOIN DV_IMAPFOLDER f ON f.IMF_IMAPFOLDERID = i.IMF_IMAPFOLDERID WHERE i.IMM_IMAPMESSAGEID = @messageId AND f.USR_USERID = 7000000001 AND f.IMF_INBOX = 1", new { messageId }));
        Assert.Equal(1, await db.ExecuteScalarAsync<long>("SELECT count(*) FROM DV_IMAPFOLDERACCESS WHERE USR_USERID = 7000000001"));
        // The POP3 drop copy sits under smtp/indir/<user id>/.
        Assert.True(File.Exists(Path.Combine(fx.DataDir, "smtp", "indir", "7000000001", "m1.eml")));
        Assert.Contains(fx.Relayed, m => m.Contains("Subject: Crew to admin and shore"));
        // Each relayed copy of m1 begins with the recipient address on its own line, so only the
        // admin is relayed.
        Assert.All(fx.Relayed.Where(m => m.Contains("Subject: Crew to admin and shore")), m => Assert.StartsWith("admin@ship.example\n", m));
        Assert.Equal(14, await db.ExecuteScalarAsync<int>("SELECT OBM_STATUS FROM DV_OUTBOUNDMAIL WHERE OBM_FILENAME = @f", new { f = fx.PendingFile("m1") }));
        // The pending file lists only the shore address, ending in CRLF.
        Assert.Contains("Garrato-Recipients: friend@shore.example\r\n", await File.ReadAllTextAsync(fx.PendingFile("m1")));
        // Checked on raw bytes, so no text decoding can hide whether byte 0xE9 was kept.
        Assert.Contains((byte)0xE9, await File.ReadAllBytesAsync(fx.PendingFile("m1")));

        // m2 fits the captain's carrier limit: queued for transmission.
        Assert.Equal(7, await db.ExecuteScalarAsync<int>("SELECT OBM_STATUS FROM DV_OUTBOUNDMAIL WHERE OBM_FILENAME = @f", new { f = fx.PendingFile("m2") }));

        // m3 is larger than the limit: no outbound row, the sender gets an undeliverable notice.
        Assert.Equal(0, await db.ExecuteScalarAsync<long>("SELECT count(*) FROM DV_OUTBOUNDMAIL WHERE OBM_FILENAME = @f", new { f = fx.PendingFile("m3") }));
        Assert.False(File.Exists(fx.PendingFile("m3")));
        // The notice is stored as an IMAP message in a folder of user 7000000002, with
        // "Undeliverable: " before the original subject.
        Assert.Equal(1, await db.ExecuteScalarAsync<long>(
            "SELECT count(*) FROM DV_IMAPMESSAGE m JOIN DV_IMAPMSGINFOLDER i ON i.IMM_IMAPMESSAGEID = m.IMM_IMAPMESSAGEID JOIN DV_IMAPFOLDER f ON f.IMF_IMAPFOLDERID = i.IMF_IMAPFOLDERID WHERE m.IMM_SUBJECT = 'Undeliverable: Big report' AND f.USR_USERID = 7000000002"));

        // m4 has no Garrato headers: Failed, file removed; the sorted ones are gone from the queue.
        Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT PEM_STATUS FROM DV_PENDINGMAIL WHERE PEM_FILENAME = @f", new { f = fx.PendingFile("m4") }));
        Assert.False(File.Exists(fx.PendingFile("m4")));
        // Only m4's row is left in the queue.
        Assert.Equal(1, await db.ExecuteScalarAsync<long>("SELECT count(*) FROM DV_PENDINGMAIL"));
    }

    [Fact]
    public async Task MailStorageCleanupService_keeps_one_copy_of_a_duplicated_message_and_records_its_progress()
    {
        await using var db = fx.Connection();
        // Distinct collapses rows that now share one storage id, and Single proves only one id is
        // left.
        var pointers = (await db.QueryAsync<long>("SELECT FIS_FILESTORAGEID FROM DV_IMAPMESSAGE WHERE IMM_MESSAGEID = '<dup@ship.example>'")).Distinct().ToList();
        var kept = Assert.Single(pointers);
        // The seeded ids are 9001 and 9002, and each maps to file d<id − 9000>. For example, if
        // 9002 is kept, d1.eml must be gone and d2.eml present.
        var deleted = kept == 9001 ? 9002 : 9001;
        Assert.NotNull(await db.ExecuteScalarAsync<DateTime?>("SELECT FIS_DELETED FROM DV_FILESTORAGE WHERE FIS_FILESTORAGEID = @deleted", new { deleted }));
        Assert.False(File.Exists(fx.MailStore + $"dup/d{deleted - 9000}.eml"));
        Assert.True(File.Exists(fx.MailStore + $"dup/d{kept - 9000}.eml"));
        // The cleanup records its progress as JSON in the worker folder.
        var progress = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(fx.WorkerDir, "cleanupJob.json")))!;
        Assert.True(progress["CleanupDone"]!.GetValue<bool>());
    }

    [Fact]
    public async Task SmtpBackupCleanupService_and_RoundcubeConfigSwitcherPoller_work_on_the_data_folder()
    {
        Assert.False(Directory.Exists(Path.Combine(fx.DataDir, "smtp", "backup")));

        var config = await File.ReadAllTextAsync(Path.Combine(fx.DataDir, "Web/Root/Ship/Services/Webmail/config/oauth_config.php"));
        Assert.Contains("$config['oauth_client_id'] = 'roundcube';", config);
        Assert.Contains("$config['oauth_token_uri'] = 'http://localhost:5005/connect/token';", config);
    }

    [Fact]
    public async Task StorageStatisticsJob_writes_user_and_storage_statistics()
    {
        await using var db = fx.Connection();
        // ToDictionary throws on a repeated user id, so each user has one statistics row.
        var perUser = (await db.QueryAsync<(long, long)>("SELECT USR_USERID, MUS_MSGCOUNT FROM DV_MAILUSERSTATISTICS")).ToDictionary(x => x.Item1, x => x.Item2);
        Assert.True(perUser[7000000001] >= 1);
        Assert.True(perUser[7000000002] >= 1);
        // QuerySingleAsync requires exactly one DV_STORAGESTATISTICS row.
        var (messages, mailStoreMb) = await db.QuerySingleAsync<(long, decimal)>("SELECT STO_IMAPMSGCOUNT, STO_MAILSTOREFOLDERSIZEMB FROM DV_STORAGESTATISTICS");
        Assert.True(messages >= 2);
        Assert.True(mailStoreMb > 0);
    }

    [Fact]
    public async Task DisableRoleAppPasswordJob_disables_passwords_of_creators_off_hire_and_keeps_earlier_deletion_times()
    {
        await using var db = fx.Connection();
        var deletedAt = (await db.QueryAsync<(long, DateTime?)>("SELECT RAP_ROLEAPPPASSWORDID, RAP_DELETED_AT FROM DV_ROLEAPPPASSWORD")).ToDictionary(x => x.Item1, x => x.Item2);
        // A null time compares as false here, so 7000000101 must have been stamped within the last
        // ten minutes. 7000000102 keeps its seeded value, and 7000000001 stays null.
        Assert.True(deletedAt[7000000101] > DateTime.UtcNow.AddMinutes(-10));
        Assert.Equal(new DateTime(2026, 1, 1), deletedAt[7000000102]);
        Assert.Null(deletedAt[7000000001]);
    }

    [Fact]
    public async Task LinkIntegrationJob_activates_link_with_a_code_from_the_cloud_and_reports_it()
    {
        // The stub records each request body as a string, so the body is parsed again as JSON.
        var codeRequest = (await fx.CloudRequests("/v1/ActivationCode"))[0];
        var code = JsonNode.Parse(codeRequest!["body"]!.GetValue<string>())!;
        Assert.Equal("SER-000007", code["serialId"]!.GetValue<string>());
        Assert.Equal(7, code["vesselId"]!.GetValue<long>());

        // 027 now holds the installation the code made, and the report went with its token.
        var installation = await fx.ClientService.GetUnattendedInstallation(default);
        Assert.NotEqual(Guid.Empty, installation.InstallationId);
        Assert.Equal("Vessel SER-000007", installation.Name);
        // Requests to the Failure path share this prefix and are filtered out, leaving exactly one
        // success report.
        var report = Assert.Single((await fx.CloudRequests("/v1/LinkIntegration")).Where(r => !r!["path"]!.GetValue<string>().EndsWith("Failure")));
        Assert.Equal(installation.Username.ToString(), report!["identity"]!.GetValue<string>());
        Assert.Equal(1, JsonNode.Parse(report["body"]!.GetValue<string>())!["status"]!.GetValue<int>());
    }

    [Fact]
    public async Task LinkIntegration_reports_a_refused_activation_code_as_a_failure()
    {
        // Activation let go of the Link version 027 held; 008's version report gives it again.
        (await fx.Api.PutAsJsonAsync("service/info", new { ServiceName = "LanvoTec", Version = "14.2.0", AssemblyProductVersion = "14.2.0" })).EnsureSuccessStatusCode();
        // With the serial cleared, the test expects the activation-code request to be rejected
        // with 400.
        await fx.Db("UPDATE DV_VESSEL SET VES_SERIAL = NULL");
        try
        {
            using var scope = fx.WorkerServices.CreateScope();
            // Sends the command directly instead of waiting for the job's schedule.
            await scope.ServiceProvider.GetRequiredService<IDispatcher>().Send(new SetUpLinkCommand());
        }
        finally
        {
            // Restores the serial even if Send throws, for the tests that follow.
            await fx.Db("UPDATE DV_VESSEL SET VES_SERIAL = 'SER-000007'");
        }

        var failure = JsonNode.Parse(Assert.Single(await fx.CloudRequests("/v1/LinkIntegration/Failure"))!["body"]!.GetValue<string>())!;
        Assert.Equal(7, failure["vesselId"]!.GetValue<long>());
        Assert.StartsWith("Shore rejected the activation code request with 400", failure["errorText"]!.GetValue<string>());
    }

    [Fact]
    public async Task RetrieveLogs_through_027_uploads_the_worker_logs()
    {
        // 027 answers the same request with its own logs; the worker's carry its services' lines.
        var uploads = fx.LogUploads.Select(u => JsonNode.Parse(u!["body"]!.GetValue<string>())!).ToList();
        // Every upload must carry the worker's service name.
        Assert.All(uploads, u => Assert.Equal("IxdeTec.Ship.Worker.Service", u["serviceName"]!.GetValue<string>()));
        Assert.Contains(uploads, u => u["logLines"]!.AsArray().Any(l => l!.GetValue<string>().Contains("MailStorageCleanupService")));
    }

    /// <summary>
    /// Each call opens a fresh scope on the fixture's worker services.
    /// </summary>
    private IMediator Mediator() => fx.WorkerServices.CreateScope().ServiceProvider.GetRequiredService<IMediator>();

    [Fact]
    public async Task PopCleanupJob_removes_the_drop_folders_of_users_without_pop()
    {
        var mediator = Mediator();
        // POP is on; the crew's group has no POP, so its drop folder goes.
        var indir = Path.Combine(fx.DataDir, "smtp", "indir");
        // 7000000003 is the crew user, whose group has no POP, so its folder should go;
        // 7000000001's folder must stay.
        Directory.CreateDirectory(Path.Combine(indir, "7000000003"));
        Directory.CreateDirectory(Path.Combine(indir, "7000000001"));
        Assert.True(await mediator.Send(new DeletePopFoldersCommand()));
        Assert.False(Directory.Exists(Path.Combine(indir, "7000000003")));
        Assert.True(Directory.Exists(Path.Combine(indir, "7000000001")));
    }

    [Fact]
    public async Task SmtpForwardCleanupJob_empties_the_forward_folder_when_relay_is_off()
    {
        var mediator = Mediator();
        var forward = Path.Combine(fx.DataDir, "smtp", "forward");
        await File.WriteAllTextAsync(Path.Combine(forward, "f1.eml"), "x");
        // The relay flag stays at 0 for the rest of the class.
        await fx.Db("UPDATE DV_VESSEL SET VES_SMTPRELAYSUPPORT = 0");
        Assert.True(await mediator.Send(new DeleteSmtpForwardFoldersCommand()));
        Assert.Empty(Directory.GetFiles(forward));
    }

    [Fact]
    public async Task OracleCleanupJob_deletes_old_trace_and_listener_files_of_the_oraclexe_tree_beside_the_data_folder()
    {
        var mediator = Mediator();
        // Files past 30 days go; newer ones stay.
        var diag = Path.Combine(fx.Root, "oraclexe", "app", "oracle", "diag");
        var files = new[] { "rdbms/xe/xe/trace/old.trc", "rdbms/xe/xe/trace/new.trc", "tnslsnr/ship/listener/alert/log_1.xml", "tnslsnr/ship/listener/trace/old.trc" }
            .Select(f => Path.Combine(diag, f)).ToArray();
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file, "x");
            // Every file except new.trc is back-dated 40 days, past the 30-day limit.
            if (!file.EndsWith("new.trc")) File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-40));
        }
        Assert.True(await mediator.Send(new DeleteOracleWasteCommand()));
        // Only files[1] (new.trc) may still exist.
        Assert.Equal(new[] { files[1] }, files.Where(File.Exists));
    }

    [Fact]
    public async Task JobFailureHandler_retries_a_failing_job_after_5_10_and_15_seconds_then_restores_its_trigger()
    {
        // A separately named scheduler that is never started, so no trigger fires; the handler is
        // called by hand.
        var scheduler = await new StdSchedulerFactory(new NameValueCollection { ["quartz.scheduler.instanceName"] = "retry-test" }).GetScheduler();
        var job = JobBuilder.Create<MailSorterJob>().WithIdentity("RetryTestJob").Build();
        var original = (SimpleTriggerImpl)TriggerBuilder.Create().WithIdentity("RetryTestJob-trigger").ForJob(job)
            .StartAt(DateTimeOffset.UtcNow.AddMinutes(1)).WithSimpleSchedule(x => x.WithIntervalInSeconds(10).RepeatForever()).Build();
        await scheduler.ScheduleJob(job, original);
        var handler = new JobFailureHandler(NullLogger<JobFailureHandler>.Instance);

        ITrigger current = original;
        // Three failures move the job to retry triggers 5, 10 and 15 s ahead. The fourth failure
        // (0) brings back the original trigger.
        foreach (var seconds in new[] { 5, 10, 15, 0 })
        {
            // The context wraps the trigger now scheduled, so the handler sees whether this run
            // was a retry.
            var context = new JobExecutionContextImpl(scheduler,
                new TriggerFiredBundle(job, (IOperableTrigger)current, null, false, DateTimeOffset.UtcNow, null, null, null), null);
            await handler.JobToBeExecuted(context, default);
            // Taken after JobToBeExecuted; the ±1 s range below allows for the time between this
            // reading and the handler's scheduling.
            var before = SystemTime.UtcNow();
            await handler.JobWasExecuted(context, new JobExecutionException("database down"), default);

            // Single: a retry trigger replaces the job's trigger rather than being added beside
            // it.
            current = Assert.Single(await scheduler.GetTriggersOfJob(job.Key));
            if (seconds == 0)
            {
                Assert.Equal(original.Key, current.Key);
            }
            else
            {
                Assert.Equal("RetryTriggers", current.Key.Group);
                Assert.InRange((current.StartTimeUtc - before).TotalSeconds, seconds - 1, seconds + 1);
            }
        }

        // A retry that succeeds puts the original trigger back as well.
        foreach (var error in new[] { new JobExecutionException("database down"), null })
        {
            var context = new JobExecutionContextImpl(scheduler,
                new TriggerFiredBundle(job, (IOperableTrigger)current, null, false, DateTimeOffset.UtcNow, null, null, null), null);
            await handler.JobToBeExecuted(context, default);
            await handler.JobWasExecuted(context, error, default);
            current = Assert.Single(await scheduler.GetTriggersOfJob(job.Key));
        }
        Assert.Equal(original.Key, current.Key);

        // Shutdown releases the "retry-test" instance; otherwise a later GetScheduler with that
        // name would return the same scheduler.
        await scheduler.Shutdown();
    }
}
