/*
 * Runs ad hoc SQL received as a remote command. The handler normalizes the text, checks it against
 * a SELECT shape and a keyword deny list, wraps it in a 1000-row ROWNUM cap and executes it with a
 * 20-second timeout. Any exception, database errors included, comes back as a BadRequest failure
 * carrying the exception message.
 */
using System.Data.Common;
using System.Net;
using System.Text.RegularExpressions;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.RemoteCommand.Queries;

public class HandleRemoteQuery() : HandleRemoteCommandBase;

public class HandleRemoteQueryHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<HandleRemoteQuery, (object?, ErrorResult)>
{
    private const int _maxRows = 1000;
    private const int _timeoutSeconds = 20;

    public async Task<(object?, ErrorResult)> Handle(HandleRemoteQuery request, CancellationToken cancellationToken)
    {
        try
        {
            var normalized = HandleRemoteQuerySqlNormalizer.Normalize(request.Command!);
            var (isAllowed, reason) = HandleRemoteQuerySqlValidator.IsQueryAllowed(normalized);
            if (!isAllowed)
                return ErrorResult.Failure<object?>(HttpStatusCode.BadRequest, reason);

            var finalQuery = EnforceRowLimit(normalized, _maxRows);

            return ErrorResult.Success(await _dbConnection.QueryAsync(
                finalQuery,
                commandTimeout: _timeoutSeconds
            ));
        }
        catch (Exception ex)
        {
            return ErrorResult.Failure<object?>(HttpStatusCode.BadRequest, ex.Message);
        }
    }

    private static string EnforceRowLimit(string sql, int maxRows)
    {
        // Trailing semicolons are trimmed so the text can sit inside a subquery. For example,
        // "SELECT A FROM T" becomes "SELECT * FROM (SELECT A FROM T) WHERE ROWNUM <= 1000".
        return $"SELECT * FROM ({sql.Trim().TrimEnd(';')}) WHERE ROWNUM <= {maxRows}";
    }
}

internal static partial class HandleRemoteQuerySqlNormalizer
{
    [GeneratedRegex(@"--.*?$", RegexOptions.Multiline)]
    private static partial Regex SingleLineCommentRegex();

    [GeneratedRegex(@"/\*.*?\*/", RegexOptions.Singleline)]
    private static partial Regex MultiLineCommentRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"'[^']*'|""[^""]*""|[^'""]+")]
    private static partial Regex QuotedOrPlainRegex();

    /// <summary>
    /// Blank input becomes an empty string, which the validator then rejects.
    /// </summary>
    public static string Normalize(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return string.Empty;

        // Comments are stripped before whitespace is collapsed, because the "--" pattern ends at a
        // line break and collapsing first would let it swallow the rest of the query.
        sql = SingleLineCommentRegex().Replace(sql, "");
        sql = MultiLineCommentRegex().Replace(sql, "");
        sql = WhitespaceRegex().Replace(sql, " ");

        // The regex splits the text into single-quoted, double-quoted and unquoted runs. Only
        // unquoted runs are upper-cased, so literals and quoted identifiers keep their case.
        sql = QuotedOrPlainRegex().Replace(sql, m => m.Value[0] is '\'' or '"' ? m.Value : m.Value.ToUpperInvariant());

        return sql.Trim();
    }
}


internal static partial class HandleRemoteQuerySqlValidator
{
    /// <summary>
    /// The query must begin with SELECT and contain FROM followed by a name made of word characters
    /// or dots, so "SELECT 1 FROM DUAL" passes and a query starting with WITH fails.
    /// </summary>
    [GeneratedRegex(@"^\s*SELECT\s+.+\s+FROM\s+[\w.]+", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex SelectSqlRegex();

    private static readonly Regex AllowedSelectRegex = SelectSqlRegex();
    private static readonly string[] ForbiddenPatterns = [
        ";", "--", "/*", "*/", // comment or statement terminator
        "INSERT", "UPDATE", "DELETE", "DROP", "ALTER", "CREATE", "MERGE", "TRUNCATE", "RENAME", "ANALYZE", "COMMENT", // DML/DDL
        "COMMIT", "ROLLBACK", "SAVEPOINT", "SET TRANSACTION", // transaction control
        "EXEC", "EXECUTE", "EXECUTE IMMEDIATE", "CALL", // dynamic execution
        "BEGIN", "END", "DECLARE", "EXCEPTION", "RAISE", "LOOP", "EXIT", "IF", "ELSIF", "WHILE", "FOR", "RETURN", // PL/SQL blocks
        "GRANT", "REVOKE", // privileges
        "DBMS_", "UTL_", "CTX_", "OWA_", "ORD_", "XMLDB", "HTP", "HTF", // Oracle-supplied packages
        "SYS.", "SYSTEM.", "SYSDBA", "V_$", "GV_$", "DBA_", "ALL_", "USER_", // dictionary access
        "DIRECTORY", "HOST", "JAVA", "EXTPROC", "AUTHID", "PACKAGE", "PROCEDURE", "FUNCTION", "TRIGGER", "SYNONYM", "SEQUENCE", "TYPE" // schema objects
    ];

    public static (bool IsAllowed, string Reason) IsQueryAllowed(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return (false, "Query is empty.");
        if (!AllowedSelectRegex.IsMatch(sql.Trim()))
            return (false, "Only basic SELECT statements are allowed.");
        foreach (var pattern in ForbiddenPatterns)
        {
            // Each pattern is escaped, wrapped in word boundaries and matched case-insensitively,
            // so IF matches as a whole word but not inside DIFF. The first hit is named in the
            // reason.
            if (Regex.IsMatch(sql, $@"\b{Regex.Escape(pattern)}\b", RegexOptions.IgnoreCase))
                return (false, $"Detected forbidden keyword or pattern: '{pattern}'");
        }
        return (true, string.Empty);
    }
}
