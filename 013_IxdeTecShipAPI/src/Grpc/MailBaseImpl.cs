/*
 * Handles mail-related gRPC calls by translating requests into MediatR queries and commands. It
 * streams permission carriers, records a new pending mail, reports SMTP authentication support and
 * reads the header fields of an IMAP message.
 */
using IxdeTec.Client.Mail;
using IxdeTec.Ship.Application.Domain.Imap.Queries;
using IxdeTec.Ship.Application.Domain.Mail.FromShip.Commands;
using IxdeTec.Ship.Application.Domain.Mail.Queries;
using IxdeTec.Ship.Application.Domain.Mail.SizeRestriction.Query;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Mapster;
using MediatR;
using static IxdeTec.Client.Mail.Mail;

namespace IxdeTec.Ship.API.Grpc;

public class MailBaseImpl : MailBase
{
    private readonly IMediator _mediator;

    public MailBaseImpl(IMediator mediator)
    {
        _mediator = mediator;
    }

    public override async Task GetPermissionCarrier(Empty request,
        IServerStreamWriter<GetPermissionCarrierReply> responseStream,
        ServerCallContext context)
    {
        var getPermissionCarriers = await _mediator.Send(new PermissionCarrierQuery());


        // Each carrier is converted to a reply with Mapster's Adapt, which maps members by
        // matching names, and is written in turn; an empty result closes the stream with no
        // messages.
        foreach (var carrier in getPermissionCarriers)
        {
            await responseStream.WriteAsync(carrier.Adapt<GetPermissionCarrierReply>());
        }
    }

    public override async Task<Empty> AddNewMail(AddNewMailRequest request, ServerCallContext context)
    {
        // Fields are copied one to one into the pending-mail command, with the request's Cc
        // feeding the command's CC property.
        await _mediator.Send(new AddNewPendingMail
        {
            To = request.To,
            CC = request.Cc,
            Bcc = request.Bcc,
            From = request.From,
            Subject = request.Subject,
            Size = request.Size,
            Filename = request.Filename,
            MailId = request.MailId,
            GarratoMailId = request.GarratoMailId
        });

        return new Empty();
    }

    public override async Task<GetSmtpAuthenticationSupportReply> GetSmtpAuthenticationSupport(Empty request,
        ServerCallContext context)
    {
        var isSupported = await _mediator.Send(new GetSmtpAuthenticationSupportRequest());

        return new GetSmtpAuthenticationSupportReply
        {
            IsSupported = isSupported,
        };
    }

    public override async Task<GetImapMessageReply> GetImapMessage(GetImapMessageRequest request, ServerCallContext context)
    {
        // The request is mapped onto the query with Adapt and sent with CancellationToken.None, so
        // the lookup does not stop when the gRPC call is cancelled.
        var message = await _mediator.Send(request.Adapt<GetImapMessageQuery>(), CancellationToken.None);
        // A missing message yields a reply with every field empty; null header fields are replaced
        // with empty strings because protobuf string properties reject null.
        return message != null 
            ? new GetImapMessageReply
            {
                From = message.From ?? string.Empty, 
                To = message.To ?? string.Empty, 
                Cc = message.Cc ?? string.Empty, 
                Bcc = message.Bcc ?? string.Empty, 
                Subject = message.Subject ?? string.Empty
            }
            : new GetImapMessageReply();
    }
}
