/*
 * Request pairing one pending mail with the accounts, and their delivery options, for
 * distribution.
 */
using IxdeTec.Ship.Worker.Service.Entities.Account;
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using MediatR;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Commands;

public record DistributeMailOnShip(
    PendingMailEntity PendingMail,
    IEnumerable<AccountWithMailDeliveryOption> Accounts) : IRequest;
