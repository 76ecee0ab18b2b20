/*
 * Deletes an SMTP backup folder once after host startup. It sends a mediator command in a fresh
 * scope and retries every minute until the command reports success, after which the service ends.
 */
using IxdeTec.Ship.Worker.Service.Domain.DciaServer.Commands;
using MediatR;
using Serilog.Context;

namespace IxdeTec.Ship.Worker.Service.BackgroundServices;

public class SmtpBackupCleanupService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<SmtpBackupCleanupService> _logger;

    public SmtpBackupCleanupService(IServiceProvider serviceProvider, ILogger<SmtpBackupCleanupService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var ls = LogContext.PushProperty("CleanupService", nameof(SmtpBackupCleanupService));
        // Avoid blocking the host startup by yielding immediately
        await Task.Yield();
        _logger.LogInformation("Starting dciServer cleanup service");
        
        var success = false;

        // The loop condition ignores stoppingToken and the command is sent without it, so
        // cancellation stops the retries only through the exception from the one-minute delay.
        while (!success)
        {
            using var scope = _serviceProvider.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            success = await mediator.Send(new DeleteSmtpBackupFolderCommand());

            if (!success)
            {
                _logger.LogInformation("Failed to delete SMTP backup folder, waiting 60 seconds before next run");
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }
    }
}
