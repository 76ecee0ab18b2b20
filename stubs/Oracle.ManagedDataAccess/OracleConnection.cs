// Stand-in for ODP.NET's OracleConnection: opens an Npgsql connection to the PostgreSQL ship database
// (stubs/ShipDatabase) named by the Oracle connection string "Data Source=host:port/SID; User Id=..;
// Password=..", the SID being the PostgreSQL database.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client;

public sealed class OracleConnection : DbConnection
{
    private string _connectionString = "";

    public OracleConnection() { }

    public OracleConnection(string connectionString) => ConnectionString = connectionString;

    internal NpgsqlConnection Inner { get; private set; } = new();

    /// <summary>Kept for the callers; PostgreSQL timestamps carry no time zone names.</summary>
    public bool UseHourOffsetForUnsupportedTimezone { get; set; }

    public override string ConnectionString
    {
        get => _connectionString;
        set
        {
            _connectionString = value ?? "";
            Inner = new NpgsqlConnection(ToNpgsql(_connectionString));
        }
    }

    private static string ToNpgsql(string oracle)
    {
        var parts = new DbConnectionStringBuilder { ConnectionString = oracle };
        string Get(string key) => parts.TryGetValue(key, out var v) ? v?.ToString() : null;
        var builder = new NpgsqlConnectionStringBuilder { Timezone = "UTC" };
        // host:port/SID
        var source = Get("Data Source") ?? "";
        // Only the host[:port][/name] form is read. A TNS alias or a (DESCRIPTION=…) descriptor,
        // which ODP.NET resolves, becomes a host name here. A missing port falls to the Npgsql
        // default rather than 1521. For example, "db:1521/SHIP" gives host db, port 1521 and
        // database SHIP.
        var slash = source.IndexOf('/');
        var hostPort = slash >= 0 ? source[..slash] : source;
        if (slash >= 0) builder.Database = source[(slash + 1)..];
        var colon = hostPort.LastIndexOf(':');
        builder.Host = colon >= 0 ? hostPort[..colon] : hostPort;
        if (colon >= 0 && int.TryParse(hostPort[(colon + 1)..], out var port) && port > 0) builder.Port = port;
        builder.Username = Get("User Id");
        builder.Password = Get("Password");
        return builder.ConnectionString;
    }

    public override string Database => Inner.Database;
    public override string DataSource => Inner.DataSource;
    public override string ServerVersion => Inner.ServerVersion;
    public override ConnectionState State => Inner.State;

    public override void Open()
    {
        try { Inner.Open(); }
        catch (Exception e) when (e is NpgsqlException or System.Net.Sockets.SocketException) { throw OracleException.From(e); }
    }

    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        try { await Inner.OpenAsync(cancellationToken); }
        catch (Exception e) when (e is NpgsqlException or System.Net.Sockets.SocketException) { throw OracleException.From(e); }
    }

    public override void Close() => Inner.Close();

    public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        => new OracleTransaction(this, Inner.BeginTransaction(isolationLevel));

    protected override async ValueTask<DbTransaction> BeginDbTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken)
        => new OracleTransaction(this, await Inner.BeginTransactionAsync(isolationLevel, cancellationToken));

    public new OracleCommand CreateCommand() => new() { Connection = this };

    protected override DbCommand CreateDbCommand() => CreateCommand();

    protected override void Dispose(bool disposing)
    {
        if (disposing) Inner.Dispose();
        base.Dispose(disposing);
    }
}

public sealed class OracleTransaction : DbTransaction
{
    private readonly OracleConnection _connection;
    internal NpgsqlTransaction Inner { get; }

    internal OracleTransaction(OracleConnection connection, NpgsqlTransaction inner)
    {
        _connection = connection;
        Inner = inner;
    }

    protected override DbConnection DbConnection => _connection;
    public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
    public override void Commit() => Inner.Commit();
    public override void Rollback() => Inner.Rollback();
    public override Task CommitAsync(CancellationToken cancellationToken = default) => Inner.CommitAsync(cancellationToken);
    public override Task RollbackAsync(CancellationToken cancellationToken = default) => Inner.RollbackAsync(cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing) Inner.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>An error from the database (its message, no inner exception, as ODP.NET gives SQL errors) or
/// from reaching it (with the cause as inner exception).</summary>
public sealed class OracleException : DbException
{
    /// <summary>
    /// Unlike ODP.NET's OracleException, this one has no Number or Errors. The PostgreSQL SQLSTATE
    /// code appears only in the message.
    /// </summary>
    private OracleException(string message, Exception inner) : base(message, inner) { }

    internal static OracleException From(Exception e)
        => e is PostgresException pg ? new OracleException($"{pg.SqlState}: {pg.MessageText}", null) : new OracleException(e.Message, e);
}
