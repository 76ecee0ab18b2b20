/*
 * Adds a recipient email to a user's address book inside one transaction. It inserts a DV_ADDRESS
 * row, reads back the generated id and links that id into the user's "Auto-Added Contacts" group.
 * A failure rolls back both inserts, so neither remains.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.AddressBook.Commands;

/// <summary>
/// RecipientAddressName may be null and is stored as is.
/// </summary>
public class AddEmailAddressToAddressBookCommand : IRequest
{
    public long UserId { get; set; }
    public long CompanyId { get; set; }
    public string RecipientEmailAddress { get; set; }
    public string? RecipientAddressName { get; set; }
}

public class AddEmailAddressToAddressBookCommandHandler : BaseHandler, IRequestHandler<AddEmailAddressToAddressBookCommand>
{
    private readonly ILogger<AddEmailAddressToAddressBookCommandHandler> _logger;

    public AddEmailAddressToAddressBookCommandHandler(DbConnection dbConnection,
        ILogger<AddEmailAddressToAddressBookCommandHandler> logger)
        :base(dbConnection)
    {
        _logger = logger;
    }

    /// <summary>
    /// Errors are logged and swallowed rather than rethrown, so the caller sees normal completion
    /// whether or not the rows were saved.
    /// </summary>
    public async Task Handle(AddEmailAddressToAddressBookCommand request, CancellationToken cancellationToken)
    {
        //We will use Cancellation Token as None since the insert operation should not be cancelled unexpectedly.
        DbTransaction transaction = await _dbConnection.BeginTransactionAsync(CancellationToken.None);
        try
        {
            // The new id is a vessel id from DV_VESSEL (ROWNUM = 1 takes one row) times 1000000000
            // plus the next sequence value. Vessel 7 with sequence 42 gives 7000000042.
            var createAddressSql = @"
                INSERT INTO DV_ADDRESS (ADR_ADDRESSID, ADR_NAME, ADR_EMAIL, COM_COMPANYID, USR_USERID)
                VALUES (
                        ((SELECT VES_VESSELID FROM DV_VESSEL WHERE ROWNUM = 1)*1000000000 + DV_ADDRESS_SEQ.NEXTVAL),
                        :AddressName,
                        :EmailAddress,
                        :CompanyId,
                        :UserId
                       )
                RETURNING ADR_ADDRESSID INTO :AddressId
                ";

            var insertAddressParameters = new DynamicParameters();
            insertAddressParameters.Add("AddressName", request.RecipientAddressName);
            insertAddressParameters.Add("EmailAddress", request.RecipientEmailAddress);
            insertAddressParameters.Add("CompanyId", request.CompanyId);
            insertAddressParameters.Add("UserId", request.UserId);
            // Output parameter that receives the id written by RETURNING ... INTO, so no second
            // query is needed to learn it.
            insertAddressParameters.Add("AddressId", dbType: DbType.Int64, direction: ParameterDirection.Output);
            await _dbConnection.ExecuteAsync(createAddressSql, insertAddressParameters);
            // Get can read the value only after ExecuteAsync has run the statement.
            var recipientAddressId = insertAddressParameters.Get<long>("AddressId");

            // The member id is built the same way as the address id, from its own sequence. The
            // group is looked up by fixed name and user; if none exists, the group id is null.
            var addToGroupSql = @"
            INSERT INTO DV_ADDRGROUPMEMBER (AGM_ADDRGROUPMEMBERID, ADR_ADDRESSID, ADG_ADDRESSGROUPID)
            VALUES (
                        ((SELECT VES_VESSELID FROM DV_VESSEL WHERE ROWNUM = 1)*1000000000 + DV_ADDRGROUPMEMBER_SEQ.NEXTVAL),
                        :AddressId,
                        (SELECT ADG_ADDRESSGROUPID  FROM DV_ADDRESSGROUP WHERE ADG_NAME = 'Auto-Added Contacts' AND USR_USERID = :UserId)
                   )
            ";
            await _dbConnection.ExecuteAsync(addToGroupSql, new
            {
                AddressId = recipientAddressId,
                UserId = request.UserId
            });

            // The commit is reached only after both inserts succeed.
            await transaction.CommitAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
           // Only the message is logged, not the stack trace.
           _logger.LogError("Exception happened during address book update: {ExceptionMessage}", ex.Message);
           await transaction.RollbackAsync(CancellationToken.None);
        }
        finally
        {
               // Disposal runs after either commit or rollback and frees the transaction.
               if (transaction is not null)
               {
                   await transaction.DisposeAsync();
               }
        }
    }
}
