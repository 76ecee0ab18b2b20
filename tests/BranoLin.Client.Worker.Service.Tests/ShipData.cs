using Npgsql;

namespace BranoLin.Client.Worker.Service.Tests;

/// <summary>
/// Crew rows of these tests in the ship database stand-in (port SHIPDB_PORT, 5433 by default), with ids
/// of their own (7017xxxxxx) so that other tests' rows never count; removed again at the end.
/// </summary>
public sealed class ShipData : IAsyncDisposable
{
    /// <summary>
    /// Rank ids lie below First, so Clean never deletes them.
    /// </summary>
    public const long Captain = 7000000001, AbleSeaman = 7000000003;
    private const long First = 7017000000, Last = 7017999999;
    private static readonly string ConnectionString =
        $"Host=127.0.0.1;Port={Environment.GetEnvironmentVariable("SHIPDB_PORT") ?? "5433"};Database=shipdb;Username=g4vessel;Password=g4vessel";

    public static async Task<ShipData> Open()
    {
        var data = new ShipData();
        // Clearing first means rows left in the range by an earlier run cannot collide with this
        // run's inserts.
        await data.Clean();
        // User stores the first and last name under these two field type ids.
        await data.Run("INSERT INTO DV_USERFIELDTYPE (UFT_USERFIELDTYPEID, UFT_NAME) VALUES (7017000001, 'firstname'), (7017000002, 'lastname')");
        return data;
    }

    public Task Group(long id, string name) =>
        Run("INSERT INTO DV_USERGROUP (USG_USERGROUPID, USG_NAME, USG_ROWSTATUS, USG_IPTIMEOUT, USG_NEEDSAPPROVAL, USG_SIGNINAPPROVAL) VALUES (@id, @name, 0, 0, 0, 0)",
            ("id", id), ("name", name));

    public async Task User(long id, string firstName, string lastName, long rank, long group, string provisioningPassword,
        bool hire = true, bool stationary = false)
    {
        var email = $"{firstName.ToLowerInvariant()}@ship.example";
        // Vessel 7 and company 1 are fixed; stationary is written as 1 or 0 into USR_VESSELUSER.
        await Run(@"INSERT INTO DV_USER (USR_USERID, VES_VESSELID, COM_COMPANYID, RAN_RANKID, USR_NAME, USR_EMAIL, USR_ROWSTATUS, USR_VESSELUSER,
                        USR_ADMINUSER, USR_FORCECHANGEPASSWORD, USR_CANNOTCHANGEPW, USR_PROVISIONINGPASSWORD)
                    VALUES (@id, 7, 1, @rank, @name, @email, 0, @stationary, 0, 0, 0, @password)",
            ("id", id), ("rank", rank), ("name", $"{firstName} {lastName}"), ("email", email), ("stationary", stationary ? 1 : 0),
            ("password", provisioningPassword));
        await Run("INSERT INTO DV_USERGROUPMEMBER (USG_USERGROUPID, USR_USERID) VALUES (@group, @id)", ("group", group), ("id", id));
        await Run("INSERT INTO DV_USERFIELD (USR_USERID, UFT_USERFIELDTYPEID, USF_FIELDVALUE) VALUES (@id, 7017000001, @first), (@id, 7017000002, @last)",
            ("id", id), ("first", firstName), ("last", lastName));
        // The hire id is the user id, so this method gives each user at most one hire row.
        if (hire)
            await Run("INSERT INTO DV_HIRE (HIR_HIREID, USR_USERID, VES_VESSELID, HIR_VESSELNAME, HIR_FROM, HIR_TO) VALUES (@id, @id, 7, 'MV Example', @from, @to)",
                ("id", id), ("from", DateTime.UtcNow.Date.AddDays(-10)), ("to", DateTime.UtcNow.Date.AddDays(60)));
    }

    /// <summary>The hire ended two days ago: the crew member signed off.</summary>
    public Task EndHire(long id) => Run("UPDATE DV_HIRE SET HIR_TO = @to WHERE USR_USERID = @id", ("id", id), ("to", DateTime.UtcNow.Date.AddDays(-2)));

    public Task Disable(long id) => Run("UPDATE DV_USER SET USR_ROWSTATUS = 1 WHERE USR_USERID = @id", ("id", id));

    public Task SetRank(long id, long rank) => Run("UPDATE DV_USER SET RAN_RANKID = @rank WHERE USR_USERID = @id", ("id", id), ("rank", rank));

    public async ValueTask DisposeAsync() => await Clean();

    private async Task Clean()
    {
        // Tables go in this order: hires, fields and memberships before users, and users before
        // groups, so referencing rows go before the rows they reference. Each table is filtered by
        // its own id column.
        foreach (var (table, column) in new[] { ("DV_HIRE", "USR_USERID"), ("DV_USERFIELD", "USR_USERID"), ("DV_USERGROUPMEMBER", "USR_USERID"),
                     ("DV_USER", "USR_USERID"), ("DV_USERGROUP", "USG_USERGROUPID"), ("DV_USERFIELDTYPE", "UFT_USERFIELDTYPEID") })
            await Run($"DELETE FROM {table} WHERE {column} BETWEEN @first AND @last", ("first", First), ("last", Last));
    }

    private async Task Run(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        // A null value is sent as SQL NULL through DBNull.Value.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }
}
