// Stand-in for ODP.NET's OracleCommand, OracleParameter and OracleParameterCollection: each command is
// rewritten by OracleSql and run by Npgsql; output binds of RETURNING … INTO are filled from the
// returned row; errors surface as OracleException.
using System.Collections;
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace Oracle.ManagedDataAccess.Client;

public sealed class OracleCommand : DbCommand
{
    private readonly OracleParameterCollection _parameters = new();

    public override string CommandText { get; set; } = "";
    /// <summary>
    /// The timeout defaults to 30 seconds and is passed on to Npgsql. ODP.NET's default is 0, which
    /// sets no time limit.
    /// </summary>
    public override int CommandTimeout { get; set; } = 30;
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    public new OracleConnection Connection { get; set; }
    protected override DbConnection DbConnection { get => Connection; set => Connection = (OracleConnection)value; }
    protected override DbTransaction DbTransaction { get; set; }
    protected override DbParameterCollection DbParameterCollection => _parameters;
    public new OracleParameterCollection Parameters => _parameters;

    /// <summary>Binds always go by name here (Dapper sets this to true).</summary>
    public bool BindByName { get; set; }

    /// <summary>
    /// Cancel does nothing in this stub, so a running statement keeps running. ODP.NET asks the
    /// server to stop it.
    /// </summary>
    public override void Cancel() { }
    public override void Prepare() { }
    protected override DbParameter CreateDbParameter() => new OracleParameter();

    private NpgsqlCommand Build(List<string> into)
    {
        var names = _parameters.Items.Select(p => p.ParameterName.TrimStart(':', '@')).ToList();
        var command = new NpgsqlCommand(OracleSql.Rewrite(CommandText, names, into), Connection.Inner)
        {
            CommandTimeout = CommandTimeout,
            Transaction = (DbTransaction as OracleTransaction)?.Inner,
        };
        foreach (var p in _parameters.Items)
        {
            var name = p.ParameterName.TrimStart(':', '@');
            if (into.Contains(name)) continue;
            command.Parameters.Add(ToNpgsql(name, p));
        }
        return command;
    }

    private static NpgsqlParameter ToNpgsql(string name, OracleParameter p)
    {
        var value = p.Value ?? DBNull.Value;
        var np = new NpgsqlParameter { ParameterName = name, Direction = p.Direction };
        switch (value)
        {
            case DateTime d:
                // An Oracle DATE holds date and time and no zone.
                np.NpgsqlDbType = NpgsqlDbType.Timestamp;
                value = DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
                break;
            case bool b:
                value = b ? 1 : 0;
                break;
            case string or char or DBNull when p.DbType is DbType.String or DbType.AnsiString or DbType.Object or DbType.StringFixedLength:
                // Untyped as Oracle text binds are: PostgreSQL takes the type from where it is used.
                np.NpgsqlDbType = NpgsqlDbType.Unknown;
                value = value is char c ? c.ToString() : value;
                break;
            case DBNull:
                np.DbType = p.DbType is DbType.Date or DbType.DateTime ? DbType.DateTime2 : p.DbType;
                break;
            case Enum e:
                value = Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()));
                break;
            case ushort or uint or ulong:
                // Oracle NUMBER takes unsigned values; PostgreSQL has no unsigned types.
                value = Convert.ToDecimal(value);
                break;
        }
        np.Value = value;
        return np;
    }

    private async Task<T> Run<T>(Func<NpgsqlCommand, List<string>, Task<T>> run)
    {
        var into = new List<string>();
        using var command = Build(into);
        try
        {
            return await run(command, into);
        }
        catch (PostgresException e)
        {
            // Only errors that the server reports become OracleException here. A lost connection
            // or a timeout comes out as an Npgsql exception, whereas ODP.NET raises
            // OracleException for those as well.
            throw OracleException.From(e);
        }
    }

    /// <summary>Runs a statement with RETURNING … INTO and copies the returned row into the output binds.</summary>
    private async Task<int> ExecuteReturning(NpgsqlCommand command, List<string> into, bool async, CancellationToken ct)
    {
        using var reader = async ? await command.ExecuteReaderAsync(ct) : command.ExecuteReader();
        if (async ? await reader.ReadAsync(ct) : reader.Read())
        {
            for (var k = 0; k < into.Count && k < reader.FieldCount; k++)
            {
                var target = _parameters.Items.First(p => p.ParameterName.TrimStart(':', '@') == into[k]);
                target.Value = reader.GetValue(k);
            }
        }
        while (async ? await reader.ReadAsync(ct) : reader.Read()) { }
        return reader.RecordsAffected;
    }

    private Task<int> NonQuery(bool async, CancellationToken ct) => Run((c, into) =>
        into.Count > 0 ? ExecuteReturning(c, into, async, ct) : async ? c.ExecuteNonQueryAsync(ct) : Task.FromResult(c.ExecuteNonQuery()));

    private Task<object> Scalar(bool async, CancellationToken ct) => Run(async (c, _) => async ? await c.ExecuteScalarAsync(ct) : c.ExecuteScalar());

    private Task<DbDataReader> Reader(CommandBehavior behavior, bool async, CancellationToken ct) => Run<DbDataReader>(async (c, _) =>
        new OracleDataReader(async ? await c.ExecuteReaderAsync(behavior, ct) : c.ExecuteReader(behavior)));

    public override int ExecuteNonQuery() => NonQuery(false, default).GetAwaiter().GetResult();
    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) => NonQuery(true, cancellationToken);
    public override object ExecuteScalar() => Scalar(false, default).GetAwaiter().GetResult();
    public override Task<object> ExecuteScalarAsync(CancellationToken cancellationToken) => Scalar(true, cancellationToken);
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Reader(behavior, false, default).GetAwaiter().GetResult();
    protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken) => Reader(behavior, true, cancellationToken);
}

public sealed class OracleParameter : DbParameter
{
    public override DbType DbType { get; set; } = DbType.Object;
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public override bool IsNullable { get; set; }
    public override string ParameterName { get; set; } = "";
    public override string SourceColumn { get; set; } = "";
    public override bool SourceColumnNullMapping { get; set; }
    public override object Value { get; set; }
    public override int Size { get; set; }
    public override void ResetDbType() => DbType = DbType.Object;
}

public sealed class OracleParameterCollection : DbParameterCollection
{
    internal List<OracleParameter> Items { get; } = new();

    public override int Count => Items.Count;
    public override object SyncRoot => Items;
    public override int Add(object value) { Items.Add((OracleParameter)value); return Items.Count - 1; }
    public override void AddRange(Array values) { foreach (var v in values) Add(v); }
    public override void Clear() => Items.Clear();
    public override bool Contains(object value) => Items.Contains(value);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => Items.GetEnumerator();
    public override int IndexOf(object value) => Items.IndexOf((OracleParameter)value);
    public override int IndexOf(string parameterName)
        => Items.FindIndex(p => p.ParameterName.TrimStart(':', '@').Equals(parameterName.TrimStart(':', '@'), StringComparison.OrdinalIgnoreCase));
    public override void Insert(int index, object value) => Items.Insert(index, (OracleParameter)value);
    public override void Remove(object value) => Items.Remove((OracleParameter)value);
    public override void RemoveAt(int index) => Items.RemoveAt(index);
    public override void RemoveAt(string parameterName) => Items.RemoveAt(IndexOf(parameterName));
    protected override DbParameter GetParameter(int index) => Items[index];
    protected override DbParameter GetParameter(string parameterName) => Items[IndexOf(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => Items[index] = (OracleParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) => Items[IndexOf(parameterName)] = (OracleParameter)value;
}
