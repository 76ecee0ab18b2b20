/*
 * Turns a platform message into a Windows toast. The Message JSON is read as a NotificationDto,
 * and its Title picks one of the icons in the icons folder under the current directory. Title and
 * Content become the two text lines, and an absolute Location makes a click on the toast open that
 * URI. Any exception, including one from bad JSON, is logged and swallowed, so the caller never
 * sees it.
 */
using System.Text.Json;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using LanvoTec.Messages;
using System;

namespace LanvoTec.DesktopNotification.Services;

public class DesktopNotificationService
{
    private readonly ILogger<DesktopNotificationService> _logger;
    
    public DesktopNotificationService(ILogger<DesktopNotificationService> logger)
    {
        _logger = logger;
    }

    public void PublishNotification(LanvoTecNotification notification, CancellationToken cancellationToken)
    {
        try
        {
            // A JSON literal null yields a null dto, which then fails at the switch and lands in
            // the catch block.
            var notificationDto = JsonSerializer.Deserialize<NotificationDto>(notification.Message);

            string appLogoOverride;
            // The icon is chosen by exact, case-sensitive title match. Any other title gets the
            // general Garrato icon.
            switch (notificationDto.Title)
            {
                case "Garrato Drive":
                    // Path.Combine keeps the forward slash, and new Uri on the resulting absolute
                    // path gives a file URI for the toast logo.
                    appLogoOverride = Path.Combine(Directory.GetCurrentDirectory(), "icons/Drive.ico");
                    break;
                case "Garrato Link":
                    appLogoOverride =  Path.Combine(Directory.GetCurrentDirectory(), "icons/Link.ico");
                    break;
                case "Garrato Endpoint":
                    appLogoOverride =  Path.Combine(Directory.GetCurrentDirectory(), "icons/Endpoint.ico");
                    break;
                    
                case "Garrato Fetch":
                    appLogoOverride =  Path.Combine(Directory.GetCurrentDirectory(), "icons/Fetch.ico");
                    break;
                    
                case "Garrato Protect":
                    appLogoOverride =  Path.Combine(Directory.GetCurrentDirectory(), "icons/Protect.ico");
                    break;
                default:
                    appLogoOverride =  Path.Combine(Directory.GetCurrentDirectory(), "icons/Garrato.ico");
                    break;
            }
            
            var toastContentBuilder = new ToastContentBuilder()
                .AddAppLogoOverride(new Uri(appLogoOverride), ToastGenericAppLogoCrop.Circle)
                .AddText(notificationDto.Title)
                .AddText(notificationDto.Content);
            
            // A relative or malformed Location is skipped without logging, leaving a toast that
            // only shows text; for example "docs/page" fails the absolute check.
            if ( !string.IsNullOrEmpty(notificationDto.Location) && Uri.TryCreate(notificationDto.Location, UriKind.Absolute, out var uriLocation))
            {
                toastContentBuilder.SetProtocolActivation(uriLocation);
            }
            
            toastContentBuilder.Show();
            
            
            _logger.LogInformation("Successfully published desktop notification ");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to publish desktop notification");
        }
    }
}
