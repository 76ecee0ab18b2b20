/*
 * Exposes address book gRPC calls by validating request fields and forwarding them as MediatR
 * queries and commands. AddAddress resolves the sender email to a user and company id pair. It
 * then checks whether the recipient is already saved for that pair, and sends the add command only
 * when it is not, so a repeated call logs and returns without adding a second entry.
 * IsAddressSavingEnabled passes the sender email to a query and wraps the boolean it returns in
 * the reply.
 */
using IxdeTec.Client.AddressBook;
using IxdeTec.Ship.Application.Domain.AddressBook.Commands;
using IxdeTec.Ship.Application.Domain.AddressBook.Queries;
using IxdeTec.Ship.Application.Domain.Account.Queries;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using MediatR;

namespace IxdeTec.Ship.API.Grpc;

public class AddressBookBaseImpl : IxdeTec.Client.AddressBook.AddressBook.AddressBookBase
{
    private readonly IMediator _mediator;
    private readonly ILogger<AddressBookBaseImpl> _logger;

    public AddressBookBaseImpl(IMediator mediator, ILogger<AddressBookBaseImpl> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }

    /// <summary>
    /// Both emails are checked before any query runs, so a blank field fails at once with
    /// InvalidArgument and no lookup is made.
    /// </summary>
    public override async Task<Empty> AddAddress(AddAddressRequest request, ServerCallContext context)
    {
        if (string.IsNullOrEmpty(request.SenderEmailAddress))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument,
                "Sender email address cannot be null or empty"));
        }

        if (string.IsNullOrEmpty(request.RecipientEmailAddress))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument,
                "Recipient email address cannot be null or empty"));
        }

        // A null result means the email matched no account; otherwise .Value carries the UserId
        // and CompanyId used by both of the following requests.
        var senderIds = await _mediator.Send(new GetUserAndCompanyIdByEmailAddressQuery
        {
            EmailAddress = request.SenderEmailAddress
        }, context.CancellationToken);

        if (senderIds == null)
        {
            throw new RpcException(new Status(StatusCode.NotFound, "Could not match sender email address"));
        }

        var alreadyRegistered = await _mediator.Send(new AddressAlreadyRegisteredInAddressBookQuery
        {
            RecipientEmailAddress = request.RecipientEmailAddress,
            UserId = senderIds.Value.UserId,
            CompanyId = senderIds.Value.CompanyId
        }, context.CancellationToken);

        // An existing entry is not an error: the caller gets the same empty reply as for a new
        // entry, so the two cases cannot be told apart from the response.
        if (alreadyRegistered)
        {
            _logger.LogInformation("Email address: '{Recipient}' already registered in '{Sender}' address book",
                request.RecipientEmailAddress,
                request.SenderEmailAddress);

            return new Empty();
        }


        _logger.LogInformation(
            "Adding new email address: '{Recipient}' to '{Sender}' address book",
            request.RecipientEmailAddress,
            request.SenderEmailAddress);

        // RecipientAddressName is forwarded as given; only the two email fields are validated.
        await _mediator.Send(new AddEmailAddressToAddressBookCommand
        {
            UserId = senderIds.Value.UserId,
            CompanyId = senderIds.Value.CompanyId,
            RecipientEmailAddress = request.RecipientEmailAddress,
            RecipientAddressName = request.RecipientAddressName
        }, context.CancellationToken);

        return new Empty();
    }

    public override async Task<IsAddressSavingEnabledReply> IsAddressSavingEnabled(
        IsAddressSavingEnabledRequest request, ServerCallContext context)
    {
        if (string.IsNullOrEmpty(request.SenderEmailAddress))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument,
                "Sender email address cannot be null or empty"));
        }

        // The reply's boolean comes straight from the query; whether the sender exists is not
        // checked here, so that case is left to the query handler.
        var enabled = await _mediator.Send(new IsAddressSavingEnabledQuery
        {
            EmailAddress = request.SenderEmailAddress
        });

        return new IsAddressSavingEnabledReply
        {
            Enabled = enabled,
        };
    }
}
