/*
 * Looks up, by email address, the user's setting for adding recipients to the address book
 * automatically.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.AddressBook.Queries;

public class IsAddressSavingEnabledQuery : IRequest<bool>
{
   public string EmailAddress { get; set; }
}

public class IsAddressSavingEnabledQueryHandler : BaseHandler, IRequestHandler<IsAddressSavingEnabledQuery, bool>
{
    public IsAddressSavingEnabledQueryHandler(DbConnection dbConnection)
       :base(dbConnection)
    {}

    public async Task<bool> Handle(IsAddressSavingEnabledQuery request, CancellationToken cancellationToken)
    {
        const string query = @"
                SELECT USR_ADDRCPTTOADDRBOOK
                FROM DV_USER
                WHERE LOWER(USR_EMAIL) = LOWER(:EmailAddress)
            ";
        // The email match ignores case because LOWER is applied to both sides. With no matching
        // user the result defaults to 0.
        var autoAddAddresses = await _dbConnection.QueryFirstOrDefaultAsync<long>(query, new
        {
            EmailAddress = request.EmailAddress
        });
        // Only the value 2 counts as enabled; 0, 1 and any other value give false.
        return autoAddAddresses == 2;
    }
}
