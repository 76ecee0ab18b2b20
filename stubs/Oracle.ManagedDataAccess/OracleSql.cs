// Part of the Oracle.ManagedDataAccess stand-in: rewrites the Oracle SQL the ship programs send into
// what PostgreSQL (with orafce) spells differently, leaving everything else as written.
using System.Text;

namespace Oracle.ManagedDataAccess.Client;

internal static class OracleSql
{
    private enum K { Word, Bind, Str, QId, Num, Punct, Space }

    private sealed record Tok(K Kind, string Text);

    private static readonly HashSet<string> NotAlias = new(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE", "GROUP", "ORDER", "UNION", "JOIN", "LEFT", "RIGHT", "INNER", "FULL", "CROSS", "ON", "HAVING",
        "LIMIT", "MINUS", "INTERSECT", "EXCEPT", "FETCH", "OFFSET", "OUTER", "CONNECT", "START", "WINDOW",
    };

    /// <summary>
    /// Returns the PostgreSQL text. Bind names become @name spelled as in <paramref name="names"/>
    /// (Oracle matches them without regard to case); the binds of RETURNING … INTO are listed in
    /// <paramref name="into"/>, in order, and left out of the text.
    /// </summary>
    public static string Rewrite(string sql, IReadOnlyCollection<string> names, List<string> into)
    {
        var t = Tokenize(sql);
        var sb = new StringBuilder();
        var aliases = 0;
        string target = null; // the alias of an UPDATE's or INSERT's table
        var inSet = false;
        int depth = 0, orderBy = -1; // the bracket depth of the last ORDER BY, while in it
        var columnAliases = ColumnAliases(t);
        for (var i = 0; i < t.Count; i++)
        {
            var tok = t[i];
            var prev = Previous(t, i);
            var next = Next(t, i);
            if (tok.Kind == K.Word && (Is(tok, "UPDATE") || Is(tok, "INTO")) && next >= 0 && Next(t, next) is var a && a >= 0
                && t[a].Kind == K.Word && !Is(t[next], "SET") && !Is(t[a], "SET") && !NotAlias.Contains(t[a].Text) && !Is(t[a], "USING") && !Is(t[a], "VALUES")
                && !Is(t[a], "SELECT") && !(Is(tok, "INTO") && !(prev >= 0 && Is(t[prev], "INSERT"))))
            {
                // UPDATE t x SET x.c = … / INSERT INTO t x (x.c, …): PostgreSQL names the alias
                // with AS and takes the target columns unqualified.
                target = t[a].Text;
                sb.Append(tok.Text).Append(' ').Append(t[next].Text).Append(" AS ").Append(QuoteIfReserved(target));
                i = a;
                continue;
            }
            if (target != null && tok.Kind == K.Word && tok.Text.Equals(target, StringComparison.OrdinalIgnoreCase) && next >= 0 && t[next].Text == "."
                && (inSet && prev >= 0 && (Is(t[prev], "SET") || t[prev].Text == ",") || InsertColumns(t, i)))
            {
                i = next;
                continue;
            }
            depth += tok.Text == "(" ? 1 : tok.Text == ")" ? -1 : 0;
            if (depth < orderBy) orderBy = -1;
            if (Is(tok, "BY") && prev >= 0 && Is(t[prev], "ORDER")) orderBy = depth;
            if (orderBy >= 0 && tok.Kind == K.Word && prev >= 0 && t[prev].Text == "(" && columnAliases.TryGetValue(tok.Text, out var column))
            {
                // Oracle finds a column alias inside an ORDER BY expression; PostgreSQL only a bare one.
                sb.Append(column);
                continue;
            }
            if (Is(tok, "SET") && target != null) inSet = true;
            if (Is(tok, "WHERE") || Is(tok, "RETURNING")) inSet = false;
            if (tok.Kind == K.Word && Reserved.Contains(tok.Text) && (next >= 0 && t[next].Text == "." || prev >= 0 && t[prev].Kind == K.Word && !NotAlias.Contains(t[prev].Text)))
            {
                sb.Append(QuoteIfReserved(tok.Text));
                continue;
            }
            if (tok.Kind == K.Word && NeedsAs.Contains(tok.Text) && prev >= 0 && (t[prev].Kind is K.Word or K.Num or K.Str or K.QId || t[prev].Text == ")")
                && !Is(t[prev], "SELECT") && !Is(t[prev], "BY") && !Is(t[prev], "DISTINCT") && next >= 0 && (t[next].Text == "," || Is(t[next], "FROM")))
            {
                sb.Append("AS ").Append(tok.Text);
                continue;
            }
            switch (tok.Kind)
            {
                case K.Word when Is(tok, "NOCACHE"):
                    continue;
                case K.Word when Is(tok, "GET_UTC_DATE") && (next < 0 || t[next].Text != "("):
                    // Oracle calls a function without arguments without brackets.
                    sb.Append(tok.Text).Append("()");
                    continue;
                case K.Bind:
                    var name = tok.Text[1..];
                    sb.Append('@').Append(names.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name);
                    continue;
                case K.Word when Is(tok, "SYSDATE"):
                    // Oracle's SYSDATE reads the database server's clock at each statement.
                    // LOCALTIMESTAMP(0) gives the start of the current transaction in the
                    // session's time zone, so every statement in one transaction sees the same
                    // time here.
                    sb.Append("LOCALTIMESTAMP(0)");
                    continue;
                case K.Word when Is(tok, "SYSTIMESTAMP"):
                    // CURRENT_TIMESTAMP is also fixed at the start of the transaction, whereas
                    // Oracle's SYSTIMESTAMP advances from statement to statement.
                    sb.Append("CURRENT_TIMESTAMP");
                    continue;
                case K.Word when Is(tok, "DECODE") && Next(t, i) is var open && open >= 0 && t[open].Text == "(":
                    sb.Append(Decode(t, open, out var end, names));
                    i = end;
                    continue;
                case K.Word when Next(t, i) is var dot && dot >= 0 && t[dot].Text == "." && Next(t, dot) is var fn && fn >= 0
                                 && (Is(t[fn], "NEXTVAL") || Is(t[fn], "CURRVAL")):
                    // [schema.]SEQ.NEXTVAL → nextval('[schema.]seq')
                    var seq = tok.Text;
                    var s = sb.ToString();
                    var prefix = s.Length > 0 && s[^1] == '.' ? s[..^1] : null;
                    if (prefix != null)
                    {
                        var start = prefix.Length;
                        while (start > 0 && (char.IsLetterOrDigit(prefix[start - 1]) || prefix[start - 1] == '_')) start--;
                        seq = prefix[start..] + "." + seq;
                        sb.Length = start;
                    }
                    sb.Append(t[fn].Text.ToLowerInvariant()).Append("('").Append(seq).Append("')");
                    i = fn;
                    continue;
                case K.Word when Is(tok, "WHERE") && Next(t, i) is var rn && rn >= 0 && Is(t[rn], "ROWNUM"):
                    // WHERE ROWNUM <= n (the whole condition of its query) → LIMIT n
                    var op = Next(t, rn);
                    var stop = op + 1;
                    for (var level = 0; stop < t.Count; stop++)
                    {
                        if (t[stop].Text == "(") level++;
                        else if (t[stop].Text == ")" && --level < 0) break;
                        else if (t[stop].Text == ";" && level == 0) break;
                    }
                    var limit = Join(t, op + 1, stop, names, into).Trim();
                    // Only < subtracts one: ROWNUM < 3 becomes LIMIT (3) - 1, which gives two
                    // rows. Any other operator also becomes LIMIT n. So ROWNUM = 2 turns into
                    // LIMIT 2 and ROWNUM > 1 into LIMIT 1, and both return rows here, though
                    // Oracle matches no row for either.
                    sb.Append("LIMIT ").Append(t[op].Text == "<" ? $"({limit}) - 1" : limit).Append(' ');
                    i = stop - 1;
                    continue;
                case K.Word when Is(tok, "ROWNUM"):
                    sb.Append("ROW_NUMBER() OVER ()");
                    continue;
                case K.Word when Is(tok, "INTO") && Previous(t, i) is var r && r >= 0 && InReturning(t, r):
                    // RETURNING cols INTO :a, :b → RETURNING cols; the values go to the output binds
                    var j = i + 1;
                    for (; j < t.Count && (t[j].Kind is K.Space or K.Bind || t[j].Text == ","); j++)
                    {
                        if (t[j].Kind == K.Bind)
                        {
                            var b = t[j].Text[1..];
                            into.Add(names.FirstOrDefault(n => n.Equals(b, StringComparison.OrdinalIgnoreCase)) ?? b);
                        }
                    }
                    i = j - 1;
                    continue;
                case K.Punct when tok.Text == "(" && Previous(t, i) is var p && p >= 0 && (Is(t[p], "FROM") || Is(t[p], "JOIN"))
                                  && next >= 0 && (Is(t[next], "SELECT") || Is(t[next], "WITH")):
                    // Oracle lets a subquery in FROM go without a name; PostgreSQL 15 does not.
                    var close = Match(t, i);
                    sb.Append(Join(t, i, close + 1, names, into));
                    var after = Next(t, close);
                    if (after < 0 || t[after].Kind != K.Word || NotAlias.Contains(t[after].Text))
                        sb.Append(" AS q_").Append(++aliases);
                    i = close;
                    continue;
            }
            sb.Append(tok.Text);
        }
        return sb.ToString();
    }

    /// <summary>PostgreSQL keywords that Oracle SQL may use as table aliases.</summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase) { "DO", "ANALYSE", "ANALYZE" };

    /// <summary>Keywords that PostgreSQL takes as a column alias only after AS.</summary>
    private static readonly HashSet<string> NeedsAs = new(StringComparer.OrdinalIgnoreCase) { "DAY", "HOUR", "MINUTE", "MONTH", "YEAR", "SECOND" };

    private static string QuoteIfReserved(string word) => Reserved.Contains(word) ? $"\"{word.ToLowerInvariant()}\"" : word;

    /// <summary>Select-list aliases of plain columns: "x.COL Alias," gives Alias → x.COL.</summary>
    private static Dictionary<string, string> ColumnAliases(List<Tok> t)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var k = 0; k + 2 < t.Count; k++)
        {
            if (t[k].Kind != K.Word || t[k + 1].Text != "." || t[k + 2].Kind != K.Word) continue;
            var alias = Next(t, k + 2);
            var after = alias >= 0 ? Next(t, alias) : -1;
            if (alias > k + 3 && t[alias].Kind == K.Word && after >= 0 && (t[after].Text == "," || Is(t[after], "FROM")))
                map.TryAdd(t[alias].Text, t[k].Text + "." + t[k + 2].Text);
        }
        return map;
    }

    /// <summary>True when token i stands inside the column list of INSERT INTO t x ( … ).</summary>
    private static bool InsertColumns(List<Tok> t, int i)
    {
        var depth = 0;
        for (var k = i - 1; k >= 0; k--)
        {
            if (t[k].Text == ")") depth++;
            else if (t[k].Text == "(" && depth-- == 0)
            {
                var alias = Previous(t, k);
                var into = alias >= 0 ? Previous(t, Previous(t, alias)) : -1;
                return into >= 0 && Is(t[into], "INTO");
            }
        }
        return false;
    }

    private static bool InReturning(List<Tok> t, int from)
    {
        for (var k = from; k >= 0; k--)
        {
            if (Is(t[k], "RETURNING")) return true;
            if (t[k].Kind == K.Word && (Is(t[k], "SELECT") || Is(t[k], "INSERT") || Is(t[k], "VALUES") || Is(t[k], "SET") || Is(t[k], "WHERE"))) return false;
        }
        return false;
    }

    private static string Join(List<Tok> t, int from, int to, IReadOnlyCollection<string> names, List<string> into)
    {
        var sb = new StringBuilder();
        for (var k = from; k < to; k++) sb.Append(t[k].Text);
        return Rewrite(sb.ToString(), names, into);
    }

    /// <summary>DECODE(e, s1, r1, …, [default]) → CASE, with NULL matching NULL as in Oracle.</summary>
    private static string Decode(List<Tok> t, int open, out int end, IReadOnlyCollection<string> names)
    {
        end = Match(t, open);
        var args = new List<string>();
        var from = open + 1;
        for (int k = from, depth = 0; k <= end; k++)
        {
            if (t[k].Text == "(") depth++;
            else if (t[k].Text == ")" && depth > 0) depth--;
            else if ((t[k].Text == "," && depth == 0) || k == end)
            {
                args.Add(Join(t, from, k, names, new List<string>()).Trim());
                from = k + 1;
            }
        }
        var sb = new StringBuilder("(CASE");
        for (var k = 1; k + 1 < args.Count; k += 2)
            sb.Append($" WHEN ({args[0]}) IS NOT DISTINCT FROM ({args[k]}) THEN {args[k + 1]}");
        if (args.Count % 2 == 0) sb.Append(" ELSE ").Append(args[^1]);
        return sb.Append(" END)").ToString();
    }

    private static int Match(List<Tok> t, int open)
    {
        for (int k = open, depth = 0; k < t.Count; k++)
        {
            if (t[k].Text == "(") depth++;
            else if (t[k].Text == ")" && --depth == 0) return k;
        }
        return t.Count - 1;
    }

    private static bool Is(Tok t, string word) => t.Kind == K.Word && t.Text.Equals(word, StringComparison.OrdinalIgnoreCase);

    private static int Next(List<Tok> t, int i)
    {
        for (var k = i + 1; k < t.Count; k++) if (t[k].Kind != K.Space) return k;
        return -1;
    }

    private static int Previous(List<Tok> t, int i)
    {
        for (var k = i - 1; k >= 0; k--) if (t[k].Kind != K.Space) return k;
        return -1;
    }

    private static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        var i = 0;
        while (i < s.Length)
        {
            var c = s[i];
            var start = i;
            K kind;
            if (char.IsWhiteSpace(c))
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                kind = K.Space;
            }
            else if (c == '-' && At(s, i + 1) == '-')
            {
                while (i < s.Length && s[i] != '\n') i++;
                kind = K.Space;
            }
            else if (c == '/' && At(s, i + 1) == '*')
            {
                var e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = e < 0 ? s.Length : e + 2;
                kind = K.Space;
            }
            else if (c is '\'' or '"')
            {
                i++;
                while (i < s.Length && !(s[i] == c && At(s, i + 1) != c)) i += s[i] == c ? 2 : 1;
                i++;
                kind = c == '\'' ? K.Str : K.QId;
            }
            else if (c == ':' && At(s, i + 1) is var n && (char.IsLetter(n) || n == '_') && At(s, i - 1) != ':')
            {
                i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                kind = K.Bind;
            }
            else if (char.IsLetter(c) || c == '_')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '$' or '#')) i++;
                kind = K.Word;
            }
            else if (char.IsDigit(c))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                kind = K.Num;
            }
            else
            {
                i += i + 1 < s.Length && s.Substring(i, 2) is "<=" or ">=" or "<>" or "!=" or "||" or "::" ? 2 : 1;
                kind = K.Punct;
            }
            list.Add(new Tok(kind, s[start..Math.Min(i, s.Length)]));
        }
        return list;
    }

    private static char At(string s, int i) => i >= 0 && i < s.Length ? s[i] : '\0';
}
