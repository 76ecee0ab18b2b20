/*
 * Creates a DHCP server: first its range row, then its options and leases, each with an id built
 * from the vessel id and a table sequence. DhcpServerSettingRows holds the row mapping and the
 * option and lease insert and delete steps that the create, update and delete handlers share, so
 * all three use the same columns and id scheme. The work runs between BeginTransactionAsync and
 * CommitAsync. A step that throws leaves the transaction disposed uncommitted.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Commands;

public class CreateDhcpServerSettingCommand : IRequest<ErrorResult>
{
    public DhcpServerSettingDto Setting { get; set; }
}

public class CreateDhcpServerSettingHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<CreateDhcpServerSettingCommand, ErrorResult>
{
    public async Task<ErrorResult> Handle(CreateDhcpServerSettingCommand command, CancellationToken cancellationToken)
    {
        // Read before the transaction begins; it prefixes every id made below.
        var vesselId = await GetVesselId();
        var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        try
        {
            // The id is the vessel id times 1,000,000,000 plus the next sequence value. For
            // example, vessel 7 and sequence value 42 give 7000000042, so ids of different vessels
            // stay apart while the sequence stays below a billion.
            var id = await _dbConnection.ExecuteScalarAsync<long>(
                "SELECT (:VesselId * 1000000000) + DV_DHCPRANGE_SEQ.NEXTVAL FROM DUAL", new { VesselId = vesselId });

            const string sql = @"INSERT INTO DV_DHCPRANGE (DHR_DHCPRANGEID, DHR_IPADDRESS, DHR_ACTIVE, DHR_RANGESTART, DHR_RANGEEND, DHR_NETMASK, DHR_LEASETIME)
                                 VALUES (:Id, :Ip, :Active, :RangeStart, :RangeEnd, :Netmask, :LeaseTime)";

            // Inserted before the options and leases, which carry its id in DHR_DHCPRANGEID.
            await _dbConnection.ExecuteAsync(sql, DhcpServerSettingRows.Range(id, command.Setting));
            await DhcpServerSettingRows.InsertOptionsAndLeases(_dbConnection, vesselId, id, command.Setting);
            await transaction.CommitAsync(cancellationToken);

            return ErrorResult.Success();
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }
}

/// <summary>The rows of one DHCP server: its range row, and its options and leases, which an edit replaces.</summary>
internal static class DhcpServerSettingRows
{
    /// <summary>
    /// Bind parameters shared by the range INSERT and UPDATE; Active goes to the database as 1 or
    /// 0.
    /// </summary>
    public static object Range(long id, DhcpServerSettingDto setting) => new
    {
        Id = id,
        setting.Ip,
        Active = setting.Active ? 1 : 0,
        setting.RangeStart,
        setting.RangeEnd,
        setting.Netmask,
        setting.LeaseTime
    };

    public static async Task InsertOptionsAndLeases(DbConnection dbConnection, long vesselId, long id, DhcpServerSettingDto setting)
    {
        // A null Options or Leases list inserts nothing rather than throwing.
        foreach (var option in setting.Options ?? [])
        {
            await dbConnection.ExecuteAsync(@"INSERT INTO DV_DHCPOPTION (DHO_DHCPOPTIONID, DHR_DHCPRANGEID, DOT_DHCPOPTIONTYPEID, DHO_VALUE)
                VALUES ((:VesselId * 1000000000) + DV_DHCPOPTION_SEQ.NEXTVAL, :Id, :OptionTypeId, :Value)",
                new { VesselId = vesselId, Id = id, option.OptionTypeId, option.Value });
        }

        // A lease Id of 0 or less binds null, so NVL falls through to the sequence expression; Id
        // 5 binds 5 and is stored unchanged.
        foreach (var lease in setting.Leases ?? [])
        {
            // A lease keeps its id through an edit; a new one (id 0) takes the next.
            await dbConnection.ExecuteAsync(@"INSERT INTO DV_DHCPLEASE (DHL_DHCPLEAESEID, DHR_DHCPRANGEID, DHL_HOSTNAME, DHL_STATIC, DHL_MACADDR, DHL_IPADDRESS, DHL_DESCRIPTION)
                VALUES (NVL(:LeaseId, (:VesselId * 1000000000) + DV_DHCPLEASE_SEQ.NEXTVAL), :Id, :Hostname, :IsStatic, :Mac, :Ip, :Description)",
                new
                {
                    LeaseId = lease.Id > 0 ? lease.Id : (long?)null,
                    VesselId = vesselId,
                    Id = id,
                    lease.Hostname,
                    IsStatic = lease.IsStatic ? 1 : 0,
                    lease.Mac,
                    lease.Ip,
                    lease.Description
                });
        }
    }

    /// <summary>
    /// Deletes every option and lease of one range; the update calls it before reinserting, and the
    /// delete calls it before removing the range row.
    /// </summary>
    public static async Task DeleteOptionsAndLeases(DbConnection dbConnection, long id)
    {
        await dbConnection.ExecuteAsync("DELETE FROM DV_DHCPOPTION WHERE DHR_DHCPRANGEID = :Id", new { Id = id });
        await dbConnection.ExecuteAsync("DELETE FROM DV_DHCPLEASE WHERE DHR_DHCPRANGEID = :Id", new { Id = id });
    }
}
