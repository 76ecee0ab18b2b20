/*
 * Shows a tray icon with an Exit menu by running a WinForms message loop on a thread-pool thread
 * for the lifetime of the host. Exit from the menu ends that loop and asks the host to stop, while
 * a host shutdown started elsewhere ends the loop through the stopping-token callback.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Drawing;
using System.Windows.Forms;

namespace LanvoTec.DesktopNotification.Services;

public class SysTrayService : BackgroundService
{
    private NotifyIcon _notifyIcon;
    private readonly ILogger<SysTrayService> _logger;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;

    public SysTrayService(ILogger<SysTrayService> logger,IHostApplicationLifetime hostApplicationLifetime)
    {
        _logger = logger;
        _hostApplicationLifetime = hostApplicationLifetime;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Starting hosted service: {service}", "Systray Service" );
        return Task.Run(() =>
        {
            // The icon is created on this thread because the message loop started below is what
            // services its clicks and menu.
            _notifyIcon = new NotifyIcon() { 
                Icon = new Icon(Path.Combine(Directory.GetCurrentDirectory(), "icons/Link.ico")),
                Text = "Garrato Desktop Notification", 
                Visible = true
            };

            ContextMenuStrip contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add("Exit", null, OnExit);
            _notifyIcon.ContextMenuStrip = contextMenu;

            ApplicationContext applicationContext = new ApplicationContext();

            stoppingToken.Register(() =>
            {
                _notifyIcon.Visible = false;
                applicationContext.ExitThread();
            });

            // Blocks until the message loop of this thread is ended, either by the Exit item or by
            // the cancellation callback above.
            Application.Run(applicationContext);
        }, stoppingToken);
    }
    
    private void OnExit(object sender, EventArgs e)
    {
        _logger.LogInformation("Stopping Application");
        _notifyIcon.Visible = false;
        // The menu click runs on the loop thread, so this ends the loop started in ExecuteAsync;
        // StopApplication then shuts the host down, which also fires the stopping-token callback.
        Application.ExitThread();
        _hostApplicationLifetime.StopApplication();
    }
}
