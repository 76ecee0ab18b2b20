/*
 * Finds the SQL that C# sources hand to the ship database and prepares it to be run in tests.
 * Extract scans string literals, joins literals concatenated around known variables, fills
 * interpolation holes from Holes, attaches WHERE/AND/ORDER BY pieces to their base statement, and
 * takes the reader types from the nearest Dapper Query call. Parameters makes a DynamicParameters
 * for each :bind from the bind's name and the column it meets. Properties collects property types
 * of classes and records by scanning their text, and Mismatch uses them to say whether a returned
 * row fits the reader types. All of it is regex matching on text, not parsing.
 */
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;

namespace IxdeTec.Ship.Common.Tests;

/// <summary>
/// The SQL of 003, 021 and 028 as the source holds it: each C# string literal that reads as a
/// statement on the ship database, with interpolation holes filled by the values the code puts there.
/// </summary>
public static class ShipDatabaseSql
{
    /// <summary>A statement, with the type names its Dapper call maps the rows to.</summary>
    public record Statement(string File, int Line, string Sql, string[] ReadAs)
    {
        /// <summary>
        /// The file:line form names the source position when a test case built from a statement
        /// fails.
        /// </summary>
        public override string ToString() => $"{File}:{Line}";
    }

    /// <summary>
    /// Maps the exact text inside {…}, or between + name +, to the SQL put in its place. A key not
    /// listed leaves an interpolation hole as written and stops a concatenation join.
    /// </summary>
    private static readonly Dictionary<string, string> Holes = new()
    {
        ["query.ServerName"] = "VES_SMTPPORT",
        ["(startPriority > 1000 ? \">\" : \"<\")"] = ">",
        ["row"] = "LOG_MANUALLOGOUT",
        ["trafficWhere"] = "WHERE TRUNC(dt.TRA_FROM) > TRUNC(get_utc_date()) - :Days",
        ["infoWhere"] = "WHERE TRUNC(dt2.TRS_DATE) > TRUNC(get_utc_date()) - :Days",
        ["(int)CarrierVesselConfStatus.Active"] = "0",
        ["(int)CarrierVesselConfStatus.Archived"] = "2",
        ["gatewayFilter"] = "WHERE t.GatewayId = :GatewayId",
        ["filter"] = "r.UserId IN :SpenderIds",
        ["sql.Trim().TrimEnd(';')"] = "SELECT VES_NAME, VES_SERIAL FROM DV_VESSEL",
        ["maxRows"] = "1000",
        ["param.TableInfo.TableName"] = "DV_USER",
        ["param.TableInfo.ColumnName"] = "USR_USERID",
        ["folderId"] = "1",
        ["condition"] = "dl.LOG_LOGINID = :loginId",
    };

    /// <summary>
    /// Alternatives in order: raw strings with any number of $, verbatim @, $@ or @$ strings,
    /// regular or $ strings, and group c for // comments and char literals. Group c is matched only
    /// so that quotes inside comments or chars are not taken as string starts; those matches are
    /// then dropped.
    /// </summary>
    private static readonly Regex Literal = new(
        "(?<raw>\\$*\"\"\"(?<rt>[\\s\\S]*?)\"\"\")|(?<verb>(\\$@|@\\$|@)\"(?<vt>(?:[^\"]|\"\")*)\")|(?<reg>\\$?\"(?<gt>(?:\\\\.|[^\"\\\\\\n])*)\")|(?<c>//[^\\n]*|'(?:\\\\.|[^'\\\\])')",
        RegexOptions.Compiled);

    /// <summary>
    /// Finds a Query, QueryFirst or QuerySingle call, with optional OrDefault and Async, after the
    /// literal; group 1 is the type-argument list, which cannot hold parentheses.
    /// </summary>
    private static readonly Regex ReaderCall = new(@"\.Query(?:First|Single)?(?:OrDefault)?(?:Async)?<([\w.?, ]+)>\s*\(", RegexOptions.Compiled);

    /// <summary>A reader call whose first argument the literal is (or a constant joined to it).</summary>
    private static readonly Regex ReaderCallBefore = new(@"\.Query(?:First|Single)?(?:OrDefault)?(?:Async)?<(\([^()]*\)|[\w.?, ]+)>\s*\(\s*(?:(?:\w+\.)?\w+\s*\+\s*)?$", RegexOptions.Compiled);

    /// <summary>
    /// A literal counts as a statement only if it starts with one of these verbs.
    /// </summary>
    private static readonly Regex Sqlish = new(@"^\s*(SELECT|INSERT|UPDATE|DELETE|MERGE|WITH|CREATE\s+SEQUENCE)\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// A literal starting like this is a candidate piece to attach to another statement.
    /// </summary>
    private static readonly Regex Fragment = new(@"^\s*(WHERE|AND|ORDER\s+BY)\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// The statements, and each with the WHERE/AND/ORDER BY pieces that the code adds to it: a piece
    /// goes to the constant it is joined to, into the mail templates' @where when handed to a
    /// Get…Where method, else to the last statement of its file. Literals joined around a variable
    /// (" + condition + ") are one statement with the hole filled.
    /// </summary>
    public static IEnumerable<Statement> Extract(string root, params string[] folders)
    {
        // Per literal: Const is the name when the literal initializes a const string, Base is the
        // identifier it is appended to, Direct is true when it is the first argument of a Query
        // call, and ToTemplate is true when it is passed to a method whose name ends in Where.
        var literals = new List<(Statement Statement, bool Piece, string Const, string Base, bool Direct, bool ToTemplate)>();
        // Files are read in sorted order, so "the last statement of its file" and the order of the
        // results stay the same from run to run.
        foreach (var folder in folders)
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root, folder), "*.cs", SearchOption.AllDirectories).Order())
        {
            var text = File.ReadAllText(file);
            var matches = Literal.Matches(text).Where(m => !m.Groups["c"].Success).ToList();
            for (var k = 0; k < matches.Count; k++)
            {
                var m = matches[k];
                var first = m;
                var sql = Text(m);
                // For example "SELECT … WHERE " + condition + " ORDER BY …" becomes one string
                // with condition's hole value in between. Advancing k means the joined literals
                // are not visited again.
                while (k + 1 < matches.Count
                       && Regex.Match(text[(m.Index + m.Length)..matches[k + 1].Index], @"^\s*\+\s*(\w+)\s*\+\s*$") is { Success: true } join
                       && Holes.TryGetValue(join.Groups[1].Value, out var hole))
                {
                    m = matches[++k];
                    sql += hole + Text(m);
                }
                // A piece needs a leading WHERE/AND/ORDER BY plus either a :bind or an
                // alias.column_ reference such as dt.TRA_FROM. Text equal to a Holes value is not
                // a piece, since that text already enters statements through the hole.
                var piece = Fragment.IsMatch(sql) && Regex.IsMatch(sql, @":\w|\b\w+\.\w+_") && !Holes.ContainsValue(sql);
                // Other literals are kept only if they start with a SQL verb and name a DV_ table,
                // DUAL or IMAPFOLDER_.
                if (!piece && (!Sqlish.IsMatch(sql) || !Regex.IsMatch(sql, @"\b(DV_\w+|DUAL|IMAPFOLDER_)", RegexOptions.IgnoreCase))) continue;
                // The 1-based line of the first literal in a joined run.
                var line = text.AsSpan(0, first.Index).Count('\n') + 1;
                // The 300 characters before the literal are where the enclosing Query call, a
                // const declaration or a "name +" prefix is looked for.
                var before = text[Math.Max(0, first.Index - 300)..first.Index];
                var direct = ReaderCallBefore.Match(before);
                var call = ReaderCall.Match(text, m.Index + m.Length);
                // A direct call wins, and its tuple type arguments give no types. Otherwise the
                // next Query call is used if it starts within 3000 characters of the literal; an
                // empty array means the rows are not checked.
                var readAs = direct.Success ? (direct.Groups[1].Value.StartsWith('(') ? [] : Types(direct.Groups[1].Value))
                    : call.Success && call.Index - m.Index < 3000 ? Types(call.Groups[1].Value)
                    : [];
                literals.Add((new Statement(Path.GetRelativePath(root, file), line, sql.Replace("__status__", "do.OBM_STATUS"), readAs), piece,
                    Regex.Match(before, @"\bconst\s+string\s+(\w+)\s*=\s*$").Groups[1].Value,
                    Regex.Match(before, @"(\w+\.)?\w+(?=\s*\+\s*$)").Value,
                    direct.Success, Regex.IsMatch(before, @"\w+Where\(\s*$")));
            }
        }
        // Statements containing @where are the templates that pieces can fill.
        var templates = literals.Where(l => l.Statement.Sql.Contains("@where")).Select(l => l.Statement).ToList();
        Statement last = null;
        foreach (var (statement, piece, _, @base, direct, toTemplate) in literals)
        {
            // last is reset at each new file, so a piece never attaches to a statement from
            // another file.
            if (last?.File != statement.File) last = null;
            if (piece)
            {
                var alias = Regex.Match(statement.Sql, @"\b(do|di)\.").Groups[1].Value;
                // A dotted Base such as X.Name matches a const Name in any file, while a bare name
                // matches only in the same file. With no match FirstOrDefault yields a default
                // tuple whose Statement is null, so the next choice is tried.
                var constant = @base == "" ? null
                    : literals.FirstOrDefault(l => l.Const != "" && (@base.EndsWith("." + l.Const) || @base == l.Const && l.Statement.File == statement.File)).Statement;
                // Preference is the joined constant, then the previous statement unless the piece
                // went to a …Where method, then the first template selecting FROM DV_OUTBOUNDMAIL
                // do or DV_INBOUNDMAIL di, as the piece's do. or di. alias says.
                var target = constant ?? (toTemplate ? null : last)
                    ?? templates.FirstOrDefault(t => alias != "" && t.Sql.Contains($"FROM DV_{(alias == "do" ? "OUTBOUND" : "INBOUND")}MAIL {alias}"));
                // A piece with no target is dropped and not yielded.
                if (target == null) continue;
                var sql = target.Sql.Contains("@where") ? target.Sql.Replace("@where", statement.Sql) : target.Sql + " " + statement.Sql;
                // The combined statement keeps the piece's file and line and becomes last, so a
                // further piece, such as an ORDER BY after an AND, appends to the already combined
                // SQL.
                last = statement with { Sql = sql, ReadAs = direct || target.ReadAs.Length == 0 ? statement.ReadAs : target.ReadAs };
            }
            else
            {
                last = statement;
            }
            // Only the yielded copy swaps @where for WHERE 1 = 1, so a template with no piece
            // still runs, while last keeps @where for a later piece to fill.
            yield return last with { Sql = last.Sql.Replace("@where", "WHERE 1 = 1") };
        }
    }

    /// <summary>A literal's text, interpolation holes filled.</summary>
    private static string Text(Match m)
    {
        // Raw text is taken as it is, verbatim text has "" turned into ", and regular text is
        // unescaped with Regex.Unescape.
        var sql = m.Groups["raw"].Success ? m.Groups["rt"].Value
            : m.Groups["verb"].Success ? m.Groups["vt"].Value.Replace("\"\"", "\"")
            : Regex.Unescape(m.Groups["gt"].Value);
        // Only interpolated literals (a $ first, or @$) have holes; $@ also starts with $.
        if (!m.Value.StartsWith('$') && !m.Value.StartsWith("@$")) return sql;
        // A hole whose text is not a Holes key stays as {…} in the SQL.
        return Regex.Replace(sql, @"\{([^{}]*)\}", h => Holes.TryGetValue(h.Groups[1].Value, out var v) ? v : h.Value)
            .Replace("IMAPFOLDER_1 START", "IMAPFOLDER_2 START"); // seed.sql made folder 1's
    }

    /// <summary>
    /// For example "Models.Row?, int" gives ["Row", "int"]: each type argument is trimmed, loses a
    /// trailing ?, and keeps its last dotted part.
    /// </summary>
    private static string[] Types(string list) => list.Split(',').Select(a => a.Trim().TrimEnd('?').Split('.')[^1]).ToArray();

    /// <summary>
    /// Parameters for each bind: lists for IN :x, output binds for RETURNING … INTO, and otherwise a
    /// value of the type the bind's name or its column gives.
    /// </summary>
    public static DynamicParameters Parameters(string sql, IReadOnlyDictionary<string, string> columnTypes)
    {
        // Quoted SQL text is blanked first, so colons inside string constants, such as a time
        // format, are not taken as binds.
        var bare = Regex.Replace(sql, "'[^']*'", "''");
        var parameters = new DynamicParameters();
        var into = Regex.Match(bare, @"\bRETURNING\b.*?\bINTO\b(?<b>.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var columns = BindColumns(bare);
        // Takes each colon not preceded by a colon or word character, so :: casts are skipped; a
        // name repeated in any case is bound once.
        foreach (var name in Regex.Matches(bare, @"(?<![:\w]):([A-Za-z_]\w*)").Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Binds after RETURNING … INTO become Int64 outputs. IN binds get two-element lists:
            // addresses for names like Ip, Address, Email or Name, and longs otherwise. Everything
            // else gets a value from Value, using the type of the column the bind meets when
            // columnTypes knows it.
            if (into.Success && Regex.IsMatch(into.Groups["b"].Value, $@":{name}\b"))
                parameters.Add(name, dbType: DbType.Int64, direction: ParameterDirection.Output);
            else if (Regex.IsMatch(bare, $@"\bIN\s*:{name}\b", RegexOptions.IgnoreCase))
                parameters.Add(name, Regex.IsMatch(name, "Ip|Address|Email|Name", RegexOptions.IgnoreCase) ? new[] { "10.0.0.1", "10.0.0.2" } : new long[] { 1, 2 });
            else
                parameters.Add(name, Value(name, columns.TryGetValue(name, out var c) && columnTypes.TryGetValue(c, out var t) ? t : null));
        }
        return parameters;
    }

    private static object Value(string name, string columnType)
    {
        // The checks run in this order, so a date-like name wins over the Id and type rules. For
        // example :Days with no known column is not date-like, not an Id and not text-like, so it
        // falls through to 1; :Email falls through to "x".
        if (columnType is null or "timestamp without time zone" or "date" &&
            Regex.IsMatch(name, @"(Date|Time|Now|Today|Tomorrow|^expire|^(Week|Month|Day|Query|Period)Start)$", RegexOptions.IgnoreCase)) return DateTime.UtcNow;
        // Ids of seed.sql: vessel 7, every other first row 7000000001.
        if (Regex.IsMatch(name, @"^(Vessel|Ship)Id$", RegexOptions.IgnoreCase)) return 7L;
        if (Regex.IsMatch(name, @"Id$", RegexOptions.IgnoreCase) && columnType is null or "bigint") return 7000000001L;
        // A bind named webmail or ending in AddressBook gets 24.
        if (Regex.IsMatch(name, @"^(webmail|\w+AddressBook)$", RegexOptions.IgnoreCase)) return 24; // (int)Permission
        return columnType switch
        {
            "bigint" => 7000000001L,
            "integer" or "smallint" => 1,
            "numeric" => 1.5m,
            "timestamp without time zone" or "date" => DateTime.UtcNow,
            null when !Regex.IsMatch(name, "Name|Email|Ip|Host|Address|Password|Path|Subject|Body|Text|Key|Value|Alias|String|Description|Destination|Source|Mask|Receiver|Sender|Mail(To|From|CC|BCC)|Filename|Location|Model|Manufacturer|Username|Revision|Charset|Encoding|Mime|Regex", RegexOptions.IgnoreCase) => 1,
            _ => "x",
        };
    }

    /// <summary>The column each bind is compared with or stored in, where the SQL says so.</summary>
    private static Dictionary<string, string> BindColumns(string sql)
    {
        // Case-insensitive on bind names. Comparisons written column-first are read before those
        // written bind-first, and then INSERT columns; TryAdd keeps the first column found for a
        // bind. Column names are lower-cased to match columnTypes.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches(sql, @"(?:\w+\.)?([A-Z]{3}_\w+)\s*(?:=|<>|!=|<=|>=|<|>)\s*:(\w+)", RegexOptions.IgnoreCase))
            map.TryAdd(m.Groups[2].Value, m.Groups[1].Value.ToLowerInvariant());
        foreach (Match m in Regex.Matches(sql, @":(\w+)\s*(?:=|<>|!=|<=|>=|<|>)\s*(?:\w+\.)?([A-Z]{3}_\w+)", RegexOptions.IgnoreCase))
            map.TryAdd(m.Groups[1].Value, m.Groups[2].Value.ToLowerInvariant());
        // The VALUES group runs to the last closing parenthesis; TopLevel then splits it so that
        // commas inside calls such as NVL(:a, 0) stay with their value.
        var insert = Regex.Match(sql, @"INSERT\s+INTO\s+\w+\s*\((?<c>[^)]*)\)\s*VALUES\s*\((?<v>.*)\)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (insert.Success)
        {
            var cols = insert.Groups["c"].Value.Split(',').Select(c => c.Trim().ToLowerInvariant()).ToList();
            var values = TopLevel(insert.Groups["v"].Value);
            // Columns and values are paired by position up to the shorter list, so unequal counts
            // do not go out of range.
            for (var k = 0; k < Math.Min(cols.Count, values.Count); k++)
                foreach (Match b in Regex.Matches(values[k], @"(?<![:\w]):(\w+)"))
                    map.TryAdd(b.Groups[1].Value, cols[k]);
        }
        return map;
    }

    /// <summary>
    /// Splits at commas outside parentheses: "1, f(2,3)" gives "1" and " f(2,3)". Quotes are not
    /// tracked, which holds here because Parameters passes SQL whose quoted text is already
    /// blanked.
    /// </summary>
    private static List<string> TopLevel(string list)
    {
        var items = new List<string>();
        var sb = new StringBuilder();
        var depth = 0;
        foreach (var ch in list)
        {
            if (ch == '(') depth++;
            if (ch == ')') depth--;
            if (ch == ',' && depth == 0) { items.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(ch);
        }
        items.Add(sb.ToString());
        return items;
    }

    /// <summary>Property types of the classes and records in the given folders, by class name.</summary>
    public static Dictionary<string, Dictionary<string, string>> Properties(string root, params string[] folders)
    {
        // Keyed by class name only, so same-named types in several files merge, and the first type
        // seen for a property wins. Property names match columns without regard to case.
        var types = new Dictionary<string, Dictionary<string, string>>();
        foreach (var folder in folders)
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root, folder), "*.cs", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(file);
            var heads = Regex.Matches(text, @"\b(?:class|record)\s+(\w+)(?:\s*\((?<p>[^)]*)\))?");
            for (var k = 0; k < heads.Count; k++)
            {
                var props = types.TryGetValue(heads[k].Groups[1].Value, out var known) ? known : types[heads[k].Groups[1].Value] = new(StringComparer.OrdinalIgnoreCase);
                // A head's text runs to the next class or record head, so properties of a nested
                // type count toward the type declared after it.
                var body = text[heads[k].Index..(k + 1 < heads.Count ? heads[k + 1].Index : text.Length)];
                // Primary-constructor parameters are put in front of the body with a comma, so one
                // pattern finds both "(T Name," parameters and "public [required] T Name { get"
                // properties; a trailing ? is dropped.
                foreach (Match p in Regex.Matches(heads[k].Groups["p"].Value + "," + body, @"(?:public\s+(?:required\s+)?|[(,]\s*)([\w?<>]+)\s+(\w+)\s*(?:\{\s*get|[,)=]|$)"))
                    props.TryAdd(p.Groups[2].Value, p.Groups[1].Value.TrimEnd('?'));
            }
        }
        return types;
    }

    /// <summary>
    /// Type names that Converts can test with ChangeType. Any other name, an enum for example,
    /// counts as converting.
    /// </summary>
    private static readonly Dictionary<string, Type> Primitives = new()
    {
        ["string"] = typeof(string), ["int"] = typeof(int), ["long"] = typeof(long), ["short"] = typeof(short),
        ["double"] = typeof(double), ["decimal"] = typeof(decimal), ["float"] = typeof(float), ["DateTime"] = typeof(DateTime),
    };

    /// <summary>
    /// Why Dapper could not put a row into the reader's types (null when it could): each column whose
    /// name is a property gets a value that converts to the property's type; a scalar read takes the
    /// first column.
    /// </summary>
    public static string Mismatch(IDictionary<string, object> row, string[] readAs, Dictionary<string, Dictionary<string, string>> types)
    {
        // A single primitive or bool reader is a scalar read, so only the first column is tested
        // and named in the message.
        if (readAs.Length == 1 && (Primitives.ContainsKey(readAs[0]) || readAs[0] == "bool"))
            return Converts(row.Values.FirstOrDefault(), readAs[0]) ? null : $"{row.Keys.First()} as {readAs[0]}";
        // Otherwise every column is checked against each reader type that has a property of that
        // name, and the first failure is described.
        foreach (var (column, value) in row)
            foreach (var type in readAs)
                if (types.TryGetValue(type, out var props) && props.TryGetValue(column, out var propertyType) && !Converts(value, propertyType))
                    return $"{column} ({value?.GetType().Name}) into {type}.{column} ({propertyType})";
        return null;
    }

    private static bool Converts(object value, string type)
    {
        // Null converts to any type.
        if (value is null) return true;
        try
        {
            if (type == "bool") return Convert.ToInt32(value) is var _; // the BoolHandler reads 1/0
            // Convert.ChangeType rounds where it can, so 1.5m into long passes, while "abc" into
            // int throws FormatException and 3000000000 into int throws OverflowException, and
            // both give false.
            if (Primitives.TryGetValue(type, out var t)) Convert.ChangeType(value, t);
            return true;
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }
}
