using System.Threading;
using System.Threading.Tasks;

using LanvoTec.Services.DigitalPlaformClient.Dto;

#if !NETFRAMEWORK
using DotNext;
#endif

using System.Net;
using System;
using System.Text.Json.Nodes;
using System.Collections.Generic;

namespace LanvoTec.Services.DigitalPlaformClient
{
    public interface ILanvoTecClientService
    {
        Task<string> GetServerAddress(string protocol);
        /// <summary>
        /// Passing true asks for a fresh token instead of a possibly reused one.
        /// </summary>
        Task<string> GetToken(bool forceNewToken = false);

        /// <summary>
        /// The flag selects the gRPC form of the service address.
        /// </summary>
        Task<Uri> GetServerUrl(string serviceName, bool serviceUsesGrpc = false);
        /// <summary>
        /// Raw configs keyed by Guid; the generic overload returns them already typed.
        /// </summary>
        Task<Dictionary<Guid, JsonObject>> GetConfigs(string serviceName);
        Task<T> GetConfigs<T>(string serviceName);

        Task<LiveLinkNotificationDto> GetLiveLinkNotification(string topic);

        Task PutServiceInformation(string version, string serviceName, string assemblyVersion, CancellationToken cancellationToken);

        Task<string> GetBlobStorageLocation();

        Task ReportServiceStatus<T>(string serviceName, T report, CancellationToken cancellationToken) where T : class;

        Task<Guid> GetInstallationId(CancellationToken cancellationToken);
        Task<UnattendedInstallationDto> ActivateUnattendedInstallation(string activationCode, CancellationToken cancellationToken);
        Task<UnattendedInstallationDto> GetUnattendedInstallation(CancellationToken cancellationToken);

        Task<bool> GetConnectionStatus(CancellationToken cancellationToken);

#if !NETFRAMEWORK
        /// <summary>
        /// Failures come back as the HTTP status code instead of an exception.
        /// </summary>
        Task<Result<ServiceInfoDto, HttpStatusCode>> GetServiceInformation(string serviceName, CancellationToken cancellationToken);

        /// <summary>
        /// Tests reaching the target through the proxy; an HTTP failure is returned as its status
        /// code.
        /// </summary>
        Task<Result<bool, HttpStatusCode>> TestHttpProxyConnection(Uri url, Uri webProxyUrl, CancellationToken cancellationToken);
#endif
        Task PostDesktopNotification(NotificationDto notification, CancellationToken cancellationToken);

        /// <summary>
        /// Decrypt takes the encrypted form back to the original message.
        /// </summary>
        Task<EncryptedMessageDto> EncryptMessage(MessageDto message, CancellationToken cancellationToken);

        Task<MessageDto> DecryptMessage(EncryptedMessageDto encryptedMessage, CancellationToken cancellationToken);

    }
}
