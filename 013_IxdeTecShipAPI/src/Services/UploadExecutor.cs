/*
 * Pushes upload notices to a connected client over a server stream. ExecuteAsync asks the mediator
 * which transmission protocol is in use and always sends that flag first. Under the new protocol
 * it then sends one reply for each available replication file and each available mail, built by a
 * static converter. Under the old protocol it moves replication files into the upload directory
 * and closes the live connection instead. Every write goes through the shared stream-writer
 * provider and is skipped when no writer is present.
 */
using IxdeTec.Client.LiveConnection;
using IxdeTec.Ship.API.Grpc.ResponseStreamWriters;
using IxdeTec.Ship.Application.Domain.Mail.TransmissionProtocol.Queries;
using IxdeTec.Ship.Application.Domain.LiveConnection.Connection.Commands;
using IxdeTec.Ship.Application.Services.LiveConnection;
using MediatR;

namespace IxdeTec.Ship.API.Services;
using Application.Dtos.Mail;

public class UploadExecutor : IUploadExecutor
{
    /// <summary>
    /// Suffix cut from replication file names in ToAvailableReplicationDto, which needs it to be
    /// present in each name.
    /// </summary>
    private const string _dtfExt = ".dtf";
    private readonly IMediator _mediator;
    private readonly IServerStreamWriterProvider<ServerReply> _serverStreamWriterProvider;
    private readonly ILiveConnectionDataHandler _liveConnectionDataHandler;
    private readonly ILogger<UploadExecutor> _logger;

    public UploadExecutor(IMediator mediator, ILiveConnectionDataHandler liveConnectionAvailableDataProvider,
        IServerStreamWriterProvider<ServerReply> serverStreamWriterProvider,
        ILogger<UploadExecutor> logger)
    {
        _mediator = mediator;
        _liveConnectionDataHandler = liveConnectionAvailableDataProvider;
        _serverStreamWriterProvider = serverStreamWriterProvider;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        var usesNewProtocol = await _mediator.Send(new UsesNewTransmissionProtocolQuery(), cancellationToken);

        // A bool is not enumerable, so this call goes to the single-item overload and sends the
        // protocol flag before any file or mail notice, in both branches.
        await NotifyLiveConnectionAsync(usesNewProtocol, ToTransmissionProtocolDto, cancellationToken);

        if (usesNewProtocol) // New Protocol
        {
            // Get available replication files and notify Client
            var replicationFiles = await _liveConnectionDataHandler.ProvideReplicationFilesAsync(cancellationToken);
            // Replication files go out before mails, and each write is awaited in turn, so the
            // client gets them in enumeration order.
            await NotifyLiveConnectionAsync(replicationFiles, ToAvailableReplicationDto, cancellationToken);

            // Get available mails and notify Client
            var mails = await _liveConnectionDataHandler.ProvideMailsAsync(cancellationToken);
            await NotifyLiveConnectionAsync(mails, ToAvailableMailDto, cancellationToken);
        }
        else // Old Protocol
        {
            // Move available replication files into the upload directory
            await _liveConnectionDataHandler.MoveReplicationFilesToUploadDirectory(cancellationToken);

            // Close the established live connection
            await _mediator.Send(new CloseEstablishedLiveConnectionCommand(), cancellationToken);
            return;
        }
    }

    /// <summary>
    /// Writes the items one after another, and an empty sequence sends nothing.
    /// </summary>
    private async Task NotifyLiveConnectionAsync<TItem>(
        IEnumerable<TItem> items,
        Func<TItem, ServerReply> toDtoFunc,
        CancellationToken cancellationToken)
    {
        foreach (var item in items)
        {
            await NotifyLiveConnectionAsync(item, toDtoFunc, cancellationToken);
        }
    }

    private async Task NotifyLiveConnectionAsync<TItem>(
        TItem item,
        Func<TItem, ServerReply> toDtoFunc,
        CancellationToken cancellationToken)
    {
        // The writer and its token are fetched again for each item, so when no writer is present
        // only that item is dropped, without an error.
        var (writer, overallCancellationToken) = _serverStreamWriterProvider.Get();

        if (writer is not null)
        {
            var dto = toDtoFunc(item);

            // The linked source cancels the write if either the caller's token or the stream's
            // overall token fires, and the using disposes it after the write.
            using var mergedCancellationToken = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken, overallCancellationToken);

            await writer.WriteAsync(dto, mergedCancellationToken.Token);
        }
    }

    /// <summary>
    /// Example: "data_01.dtf" gives "data_01", and "a.dtf.dtf" gives "a.dtf" because only the last
    /// occurrence is cut. In a name without ".dtf", LastIndexOf returns -1 and Substring throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static ServerReply ToAvailableReplicationDto(FileSystemInfo replicationFile)
    {
        return new ServerReply()
        {
            AvailableReplicationDataToUpload = new AvailableReplicationDataToUpload()
            {
                FileNameWithoutExt = replicationFile.Name.Substring(0, replicationFile.Name.LastIndexOf(_dtfExt, StringComparison.Ordinal)),
                AbsolutePath = replicationFile.FullName,
            }
        };
    }

    /// <summary>
    /// A null Subject becomes an empty string and null Attachments a count of 0. TotalSize and
    /// FileSize are cast to ulong, and Receivers, Cc and Bcc are each mapped through
    /// ToRecipientsDto.
    /// </summary>
    private static ServerReply ToAvailableMailDto(MailDto mail)
    {
        return new ServerReply()
        {
            AvailableMailToUpload = new AvailableMailToUpload()
            {
                FileId = mail.Id,
                AbsolutePath = mail.Filename,
                Subject = mail.Subject ?? string.Empty,
                AttachmentsCount = (uint?)mail.Attachments?.Count() ?? 0,
                Time = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(mail.Time),
                CompSize = (ulong)mail.TotalSize,
                FileSize = (ulong)mail.FileSize,
                Priority = mail.Priority,
                Recipients = { ToRecipientsDto(mail.Receivers) },
                CcRecipients = { ToRecipientsDto(mail.Cc) },
                BccRecipients = { ToRecipientsDto(mail.Bcc) },
                SenderAccountId = mail.SenderId,
                Sender = mail.Sender.Address
            }
        };
    }

    private static ServerReply ToTransmissionProtocolDto(bool usesNewTransmissionProtocol)
    {
        return new ServerReply()
        {
            TransmissionProtocolInfo = new TransmissionProtocolInfo()
            {
                IsNewTransmissionProtocolInUse = usesNewTransmissionProtocol,
            }
        };
    }

    /// <summary>
    /// The Select is lazy, and it runs when the collection initializers add the recipients to the
    /// repeated fields.
    /// </summary>
    private static IEnumerable<Recipient> ToRecipientsDto(IEnumerable<AddressDto> receivers)
    {
        return receivers.Select(receiver => new Recipient { Address = receiver.Address, Name = receiver.Name });
    }
}
