/*
 * Overwrites a DHCP server's range row, then replaces its options and leases with those in the
 * command, and commits only after all three steps.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Commands;

public class UpdateDhcpSettingsCommand : IRequest<ErrorResult>
{
    public long Id { get; set; }
    public DhcpServerSettingDto Setting { get; set; }
}

public class UpdateDhcpSettingsHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<UpdateDhcpSettingsCommand, ErrorResult>
{
    public async Task<ErrorResult> Handle(UpdateDhcpSettingsCommand command, CancellationToken cancellationToken)
    {
        var vesselId = await GetVesselId();
        var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        try
        {
            const string sql = @"UPDATE DV_DHCPRANGE
                                 SET DHR_IPADDRESS = :Ip,
                                     DHR_ACTIVE = :Active,
                                     DHR_RANGESTART = :RangeStart,
                                     DHR_RANGEEND = :RangeEnd,
                                     DHR_NETMASK = :Netmask,
                                     DHR_LEASETIME = :LeaseTime
                                 WHERE DHR_DHCPRANGEID = :Id";

            // Range reuses the create mapping with command.Id as the key. A count other than 1
            // means no range has that id, so NotFound is returned before anything is committed.
            if (await _dbConnection.ExecuteAsync(sql, DhcpServerSettingRows.Range(command.Id, command.Setting)) != 1)
            {
                return ErrorResult.Failure(HttpStatusCode.NotFound, "DHCP server not found");
            }

            // Options and leases are replaced wholesale: all rows for the range are deleted and
            // the given lists inserted, so an option left out of Setting is gone after the edit.
            await DhcpServerSettingRows.DeleteOptionsAndLeases(_dbConnection, command.Id);
            // Options get fresh ids from the sequence on each edit; leases with an Id above 0 keep
            // it.
            await DhcpServerSettingRows.InsertOptionsAndLeases(_dbConnection, vesselId, command.Id, command.Setting);
            await transaction.CommitAsync(cancellationToken);

            return ErrorResult.Success();
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }
}
