/*
 * Declares a mediator request that yields account detail DTOs, with a single input: the id list in
 * AccountGroupIds.
 */
using IxdeTec.Ship.Application.Dtos.Account;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Account.Queries
{
    public record GetAccountsDetailsQuery : IRequest<IEnumerable<AccountDetailsDto>>
    {
        public IEnumerable<long> AccountGroupIds { get; set; }
    }
}
