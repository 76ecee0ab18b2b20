/*
 * Writes test accounts, ranks, group memberships and hire periods straight into the ship database
 * with Npgsql, and reads configuration values back. Each public method opens its own connection
 * through Open and disposes it when it returns. Ids come from NextId and statements run with named
 * parameters through Execute. Ids are the table's current maximum plus one, so an empty table
 * starts at 7000000001.
 */
using Npgsql;

namespace BranoLin.Client.Tests;

/// <summary>
/// The ship database stand-in that stubs/ShipDatabase/start.sh serves (port SHIPDB_PORT, 5433 by
/// default), where the tests add the accounts they need (the seeded ones keep their passwords).
/// </summary>
public static class ShipDatabase
{
    /// <summary>
    /// When SHIPDB_PORT is unset the port falls back to 5433; a non-numeric value makes int.Parse
    /// throw.
    /// </summary>
    public static int Port => int.Parse(Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433");

    /// <summary>
    /// The search path lists the g4vessel schema first, so the unqualified table names in the
    /// statements below resolve there before public.
    /// </summary>
    private static string ConnectionString =>
        $"Host=127.0.0.1;Port={Port};Database=shipdb;Username=g4vessel;Password=g4vessel;Search Path=g4vessel,public,oracle,pg_catalog";

    public const long CrewGroup = 7000000003;
    public const long OfficersGroup = 7000000002;

    /// <summary>An account of vessel 7 with a legacy MD5 password, optionally on hire from today.</summary>
    public static async Task<long> AddUser(string name, string email, string password, long? rankId = null, long? groupId = null,
        bool stationary = false, bool forceChangePassword = false, bool onHire = false)
    {
        await using var connection = await Open();
        var id = await NextId(connection, "DV_USER", "USR_USERID");
        // Vessel 7, company 1 and row status 0 are fixed, and the database hashes the password
        // with md5. A missing rank must be sent as DBNull.Value, because ADO.NET parameters do not
        // take a plain null.
        await Execute(connection, @"INSERT INTO DV_USER (USR_USERID, VES_VESSELID, COM_COMPANYID, RAN_RANKID, USR_NAME, USR_EMAIL,
                USR_CRYPTED_PASSWORD, USR_ROWSTATUS, USR_VESSELUSER, USR_ADMINUSER, USR_FORCECHANGEPASSWORD, USR_CANNOTCHANGEPW,
                USR_TACAPPROVED, USR_IPTIMEOUT, USR_ADDRCPTTOADDRBOOK)
            VALUES (@id, 7, 1, @rank, @name, @email, md5(@password), 0, @stationary, 0, @force, 0, 1, 0, 0)",
            ("id", id), ("rank", (object)rankId ?? DBNull.Value), ("name", name), ("email", email), ("password", password),
            ("stationary", stationary ? 1 : 0), ("force", forceChangePassword ? 1 : 0));
        // A membership row is written only when a group is given, so without one the account
        // belongs to no group.
        if (groupId != null)
        {
            await Execute(connection, "INSERT INTO DV_USERGROUPMEMBER (USG_USERGROUPID, USR_USERID) VALUES (@group, @id)",
                ("group", groupId), ("id", id));
        }
        if (onHire)
        {
            // The hire runs from yesterday to 30 days ahead, by the database's UTC date truncated
            // to the day, so the account is on hire today at any time of day.
            await Execute(connection, @"INSERT INTO DV_HIRE (HIR_HIREID, USR_USERID, VES_VESSELID, HIR_VESSELNAME, HIR_FROM, HIR_TO)
                VALUES (@hire, @id, 7, 'MV Example', TRUNC(get_utc_date()) - 1, TRUNC(get_utc_date()) + 30)",
                ("hire", await NextId(connection, "DV_HIRE", "HIR_HIREID")), ("id", id));
        }
        return id;
    }

    /// <summary>A rank whose holders may act as the given role accounts.</summary>
    public static async Task<long> AddRankWithRoles(string rank, params long[] roleAccountIds)
    {
        await using var connection = await Open();
        var id = await NextId(connection, "DV_RANK", "RAN_RANKID");
        await Execute(connection, "INSERT INTO DV_RANK (RAN_RANKID, RAN_RANK, RAN_ROWSTATUS) VALUES (@id, @rank, 0)", ("id", id), ("rank", rank));
        // An empty list leaves a rank that no account may act for.
        foreach (var account in roleAccountIds)
        {
            await Execute(connection, "INSERT INTO DV_USERROLE (RAN_RANKID, USR_USERID) VALUES (@rank, @account)", ("rank", id), ("account", account));
        }
        return id;
    }

    public static async Task<string> ConfigValue(string key)
    {
        await using var connection = await Open();
        await using var command = new NpgsqlCommand("SELECT CKV_VALUE FROM DV_CONFIGKEYVALUE WHERE CKV_KEY = @key", connection);
        command.Parameters.AddWithValue("key", key);
        // With no matching row the scalar is null and the cast returns null; a SQL NULL value
        // comes back as DBNull, which the cast rejects.
        return (string)await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// The caller owns the opened connection and must dispose it, as every public method here does
    /// with await using.
    /// </summary>
    private static async Task<NpgsqlConnection> Open()
    {
        var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        return connection;
    }

    private static async Task<long> NextId(NpgsqlConnection connection, string table, string column)
    {
        // The table and column are formatted into the SQL, so they must come from literals such as
        // the ones in this class. COALESCE makes an empty table give 7000000000 + 1 = 7000000001.
        await using var command = new NpgsqlCommand($"SELECT COALESCE(MAX({column}), 7000000000) + 1 FROM {table}", connection);
        // Convert accepts whatever numeric type the database returns for MAX plus one.
        return Convert.ToInt64(await command.ExecuteScalarAsync());
    }

    private static async Task Execute(NpgsqlConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        // Each tuple becomes a named parameter that must match an @name in the SQL text.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync();
    }
}
