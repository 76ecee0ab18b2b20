/*
 * Streams the permission carriers from the mail service over gRPC and maps each reply into a
 * domain PermissionCarrier with Mapster.
 */
using Client.Common.Extensions;
using IxdeTec.Client.Mail;
using IxdeTec.Transmission.Client.Configurations;
using IxdeTec.Transmission.Client.DomainEntities.Mail;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Mapster;
using Microsoft.Extensions.Options;

namespace IxdeTec.Transmission.Client.Services.ShipInternal.MailService;

public class MailService : IMailService
{
    private readonly IxdeTec.Client.Mail.Mail.MailClient _mailClient;
    private readonly TimeSpan _callDeadlineSeconds;

    public MailService(IxdeTec.Client.Mail.Mail.MailClient mailClient, IOptions<TransmissionOptions> transmissionOptions)
    {
        _mailClient = mailClient;
        _callDeadlineSeconds =
            TimeSpan.FromSeconds(transmissionOptions.Value?.GrpcCallDeadlineSeconds ?? 600); // 10 minutes
    }

    public async Task<IEnumerable<PermissionCarrier>> GetPermissionCarrierAsync(CancellationToken cancellationToken)
    {
        // This server-streaming call is bounded by the configured deadline, which falls back to
        // 600 seconds, and by the caller's token.
        var clientCallResult = _mailClient.GetPermissionCarrier(new Empty(),
            deadline: DateTime.UtcNow.Add(_callDeadlineSeconds),
            cancellationToken: cancellationToken);
        // The whole stream is awaited before mapping, so an error in the middle of the stream
        // surfaces here rather than during mapping.
        var replies = await clientCallResult.ResponseStream.ReadAllAsync(cancellationToken).ToEnumerable();
        
        return replies.Adapt<IEnumerable<PermissionCarrier>>();
    }
}
