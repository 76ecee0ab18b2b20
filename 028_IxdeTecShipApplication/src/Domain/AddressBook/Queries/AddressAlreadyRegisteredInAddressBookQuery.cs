/*
 * Checks whether a user's address book already holds an email address for a given company.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.AddressBook.Queries;

public class AddressAlreadyRegisteredInAddressBookQuery : IRequest<bool>
{
    public long UserId { get; set; }
    public long CompanyId { get; set; }
    public string RecipientEmailAddress { get; set; }
}

public class AddressAlreadyRegisteredInAddressBookQueryHandler : BaseHandler, IRequestHandler<AddressAlreadyRegisteredInAddressBookQuery, bool>
{
    public AddressAlreadyRegisteredInAddressBookQueryHandler(DbConnection dbConnection)
        : base(dbConnection)
    {}

    public async Task<bool> Handle(AddressAlreadyRegisteredInAddressBookQuery request, CancellationToken cancellationToken)
    {
        // All three of email, company and user must match. The email is compared as given, with no
        // LOWER as in IsAddressSavingEnabledQuery.
        var query = @"
            SELECT ADR_ADDRESSID
            FROM DV_ADDRESS
            WHERE ADR_EMAIL = :RecipientEmailAddress
              AND COM_COMPANYID = :CompanyId
              AND USR_USERID = :UserId
            ";
        var addresses = await _dbConnection.QueryAsync<long>(query, new
        {
            RecipientEmailAddress = request.RecipientEmailAddress,
            UserId = request.UserId,
            CompanyId = request.CompanyId
        });
        // True when at least one matching id came back; duplicates still give true.
        return addresses.Any();
    }
}
