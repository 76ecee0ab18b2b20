/*
 * Stores gateway state rows in the local SQLite GatewayState table through Dapper. Each method
 * gets its own connection from SqliteContext, and rows are matched by GatewayIp for lookup, update
 * and clearing of overrides. Reads go through the private GatewayStateInternal shape because
 * OverrideExpiration comes back as text, which is then parsed into a UTC DateTime for the public
 * GatewayState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using IxdeTec.Ship.Common.Oracle;
using Dapper;
using Microsoft.Extensions.Configuration;

#nullable disable

namespace IxdeTec.Ship.Common.Sqlite;

public class GatewayState
{
    public long MethodId { get; set; }
    public string GatewayMacAddress { get; set; }
    /// <summary>
    /// Required, so object initializers must set it; it is the column the repository matches rows
    /// on.
    /// </summary>
    public required string GatewayIp { get; set; }
    public Boolean? Override { get; set; }
    public Boolean? Enable { get; set; }
    public Boolean? Online { get; set; }
    public DateTime? OverrideExpiration { get; set; }
}

public class NCGatewayStateRepository : INCGatewayStateRepository
{
    private SqliteContext _context;

    public NCGatewayStateRepository(SqliteContext context)
    {
        this._context = context;
    }

    public async Task Create(GatewayState gatewayState)
    {
        // CreateConnection returns an unopened connection, so Dapper opens it for the call and
        // closes it afterwards; the Id column is filled by AUTOINCREMENT.
        await _context.CreateConnection().ExecuteAsync(@"
            INSERT INTO GatewayState (GatewayMacAddress, GatewayIp, Override, Enable, Online, OverrideExpiration)
                VALUES (@GatewayMacAddress, @GatewayIp, @Override, @Enable, @Online, @OverrideExpiration)", gatewayState);
    }

    public Task Delete(string gatewayMacAddress)
    {
        throw new NotImplementedException();
    }

    public async Task<IEnumerable<GatewayState>> GetAll()
    {
        var internalResult =
            await _context
                .CreateConnection()
                .QueryAsync<GatewayStateInternal>("SELECT * FROM GatewayState");

        // The projection is lazy, so parsing reruns on every enumeration, and a malformed
        // timestamp throws FormatException only then. Appending "z" makes Parse read the stored
        // text as UTC instead of local time, and ToUniversalTime returns it with Kind Utc. Empty
        // or null text maps to null.
        return internalResult.Select(x => new GatewayState
        {
            GatewayMacAddress = x.GatewayMacAddress,
            GatewayIp = x.GatewayIp,
            Enable = x.Enable,
            Online = x.Online,
            Override = x.Override,
            OverrideExpiration = string.IsNullOrEmpty(x.OverrideExpiration) ? null : DateTime.Parse(x.OverrideExpiration + "z", CultureInfo.InvariantCulture).ToUniversalTime()
        });
    }

    public async Task<GatewayState> GetByIp(string gatewayIp)
    {
        var dbResult =
            await _context
                .CreateConnection()
                .QueryFirstOrDefaultAsync<GatewayStateInternal>(@"SELECT * FROM GatewayState
                             WHERE GatewayIp = @gatewayIp",
                             new
                             {
                                 gatewayIp
                             });

        // When several rows share an IP the first match is used, and when none matches the result
        // is null.
        return dbResult is null
                    ? null
                    : new GatewayState()
                    {
                        GatewayIp = dbResult.GatewayIp,
                        GatewayMacAddress = dbResult.GatewayMacAddress,
                        Enable = dbResult.Enable,
                        Online = dbResult.Online,
                        Override = dbResult.Override,
                        OverrideExpiration = string.IsNullOrEmpty(dbResult.OverrideExpiration) ? null : DateTime.Parse(dbResult.OverrideExpiration + "z", CultureInfo.InvariantCulture).ToUniversalTime()
                    };
    }

    public async Task Update(GatewayState gatewayState)
    {
        // Only the override and status columns change, while MAC address and IP are kept; every
        // row with this GatewayIp is updated, and no match updates nothing without raising an
        // error.
        await _context.CreateConnection().ExecuteAsync(@"
            UPDATE GatewayState
            SET Override = @Override,
                Enable = @Enable,
                Online = @Online,
                OverrideExpiration = @OverrideExpiration
            WHERE GatewayIp = @GatewayIp", gatewayState);
    }

    public async Task ClearOverride(string gatewayIp)
    {
        // Override is reset to false and Enable and the expiry to NULL, while Online keeps its
        // value.
        await _context.CreateConnection().ExecuteAsync(@"UPDATE GatewayState
SET Override = False,
    Enable = NULL,
    OverrideExpiration = NULL
WHERE GatewayIp = @gatewayIp", new
        {
            gatewayIp
        }
        );
    }

    /// <summary>
    /// Mirrors the table as Dapper reads it, with OverrideExpiration kept as the raw stored text.
    /// </summary>
    private class GatewayStateInternal
    {
        public long MethodId { get; set; }
        public string GatewayMacAddress { get; set; }
        public string GatewayIp { get; set; }
        public Boolean? Override { get; set; }
        public Boolean? Enable { get; set; }
        public Boolean? Online { get; set; }
        public string OverrideExpiration { get; set; }
    }
}
