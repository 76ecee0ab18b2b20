/*
 * Turns each reply received from the server on the live connection into a handler object for that
 * reply's payload. CreateFrom logs the reply's oneof case, then switches on it and builds a new
 * handler. Each handler gets only its own payload plus the injected dependencies it needs. All
 * dependencies arrive once through the primary constructor and are kept in fields, so every
 * handler built by one factory shares the same repositories, cache, channel, activity store and
 * log, stream writer, checks and task queue. A case with no matching arm, including an unset
 * reply, gets a NothingToDoShipApiLiveConnectionHandler built without arguments.
 */
using Client.Common.EntityFramework;
using Client.Common.Grpc;
using IxdeTec.Client.LiveConnection;
using IxdeTec.Transmission.Client.Db.IcmActivity;
using IxdeTec.Transmission.Client.Db.Upload;
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.Services.Background.Channels;
using IxdeTec.Transmission.Client.Services.Background.Queues;
using IxdeTec.Transmission.Client.Services.Background.Workers;
using IxdeTec.Transmission.Client.Services.Icm;
using IxdeTec.Transmission.Client.Services.LiveConnection.ShipApi.Handlers;
using IxdeTec.Transmission.Client.Services.MemoryCache.TransmissionProtocol;
using IxdeTec.Transmission.Client.Services.Transmission.Download;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IxdeTec.Transmission.Client.Services.LiveConnection;

public class LiveConnectionHandlerFactory(
    IRepositoryWrite<FileToUploadRecord> filesToUploadRepositoryWrite,
    IRepositoryRead<FileToUploadRecord> filesToUploadRepositoryRead,
    ITransmissionProtocolCache transmissionProtocolCache,
    IEnumerable<IHostedService> hostedServices,
    IOptions<DownloadFilesOptions> downloadFilesOptions,
    ILoggerFactory loggerFactory,
    IAvailableMailsChannel availableMailsChannel,
    IcmActivityStore icmActivityStore,
    IcmActivityLog icmActivityLog,
    IClientStreamWriterWrapper<ClientRequest> clientStreamWriter,
    DownloadCheck downloadCheck,
    IBackgroundTaskQueue taskQueue,
    NetworkCheck networkCheck)
    : ILiveConnectionHandlerFactory
{
    private readonly IRepositoryRead<FileToUploadRecord> _filesToUploadRepositoryRead = filesToUploadRepositoryRead;
    private readonly IRepositoryWrite<FileToUploadRecord> _filesToUploadRepositoryWrite = filesToUploadRepositoryWrite;
    private readonly ITransmissionProtocolCache _transmissionProtocolCache = transmissionProtocolCache;
    /// <summary>
    /// Holds every registered hosted service; the TransmissionProtocolInfo arm narrows it to
    /// TransmissionProtocolDependantService instances on each call.
    /// </summary>
    private readonly IEnumerable<IHostedService> _hostedServices = hostedServices;
    /// <summary>
    /// Value is read once here, so every TransmissionProtocolInfo handler receives this same
    /// DownloadFilesOptions instance.
    /// </summary>
    private readonly DownloadFilesOptions _downloadFilesOptions = downloadFilesOptions.Value;
    private readonly ILoggerFactory _loggerFactory = loggerFactory;
    private readonly IAvailableMailsChannel _availableMailsChannel = availableMailsChannel;
    private readonly IcmActivityStore _icmActivityStore = icmActivityStore;
    private readonly IcmActivityLog _icmActivityLog = icmActivityLog;
    private readonly IClientStreamWriterWrapper<ClientRequest> _clientStreamWriter = clientStreamWriter;
    private readonly DownloadCheck _downloadCheck = downloadCheck;
    private readonly IBackgroundTaskQueue _taskQueue = taskQueue;
    private readonly NetworkCheck _networkCheck = networkCheck;

    /// <summary>
    /// Builds a new handler on every call; nothing about earlier replies is kept, so two replies of
    /// the same case give two independent handlers sharing the factory's dependencies.
    /// </summary>
    public IShipApiLiveConnectionHandler CreateFrom(ServerReply shipApiReply)
    {
        // A logger is created on each call only to record which oneof case arrived, which helps
        // trace replies that fall to the default arm.
        _loggerFactory.CreateLogger<LiveConnectionHandlerFactory>().LogDebug("[{ClassName}] Received message of type: {MessageType}", 
            nameof(LiveConnectionHandlerFactory), shipApiReply.DataCase.ToString());
        
        // Each arm reads only the payload property that matches the case being switched on. Adding
        // a new reply case needs a new arm here, otherwise it silently falls to the default
        // handler.
        return shipApiReply.DataCase switch
        {
            ServerReply.DataOneofCase.AvailableReplicationDataToUpload =>
                new AvailableReplicationDataToUploadShipApiLiveConnectionHandler(
                shipApiReply.AvailableReplicationDataToUpload,
                _filesToUploadRepositoryRead,
                _filesToUploadRepositoryWrite,
                new Logger<AvailableReplicationDataToUploadShipApiLiveConnectionHandler>(_loggerFactory)),

            ServerReply.DataOneofCase.AvailableMailToUpload =>
                new AvailableMailToUploadShipApiLiveConnectionHandler(
                    shipApiReply.AvailableMailToUpload,
                    _availableMailsChannel,
                    _filesToUploadRepositoryRead,
                    _filesToUploadRepositoryWrite,
                    _icmActivityLog,
                    new Logger<AvailableMailToUploadShipApiLiveConnectionHandler>(_loggerFactory)),

            ServerReply.DataOneofCase.ConfirmStatusUpdate =>
                 new DropMailRecordFromDbShipApiLiveConnectionHandler(
                     shipApiReply.ConfirmStatusUpdate,
                     _filesToUploadRepositoryRead,
                     _filesToUploadRepositoryWrite,
                     new Logger<DropMailRecordFromDbShipApiLiveConnectionHandler>(_loggerFactory)),

            ServerReply.DataOneofCase.TransmissionProtocolInfo =>
                new TransmissionProtocolInfoShipApiLiveConnectionHandler(
                    shipApiReply.TransmissionProtocolInfo,
                    _transmissionProtocolCache,
                    _hostedServices.Where(service => service is TransmissionProtocolDependantService)
                        .Cast<TransmissionProtocolDependantService>(),
                    _filesToUploadRepositoryWrite,
                    _downloadFilesOptions),
            ServerReply.DataOneofCase.GetIcmActivity =>
                new GetIcmActivityLiveConnectionHandler(
                    shipApiReply.GetIcmActivity,
                    _icmActivityStore,
                    _clientStreamWriter),
            ServerReply.DataOneofCase.SyncNow =>
                new SyncNowLiveConnectionHandler(
                    shipApiReply.SyncNow,
                    _icmActivityLog,
                    _downloadCheck,
                    _taskQueue),
            ServerReply.DataOneofCase.RunConnectionTest =>
                new RunConnectionTestLiveConnectionHandler(
                    shipApiReply.RunConnectionTest,
                    _networkCheck),
            _ =>
                new NothingToDoShipApiLiveConnectionHandler()
        };
    }
}
