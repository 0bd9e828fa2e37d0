// Stand-in for Microsoft SQL Server, not the real server: translates the T-SQL that this project
// sends where SQLite differs, and runs it statement by statement on SQLite.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServer;

/// <summary>
/// One statement's outcome: columns and rows when it returns a result, else the rows that an
/// INSERT, UPDATE or DELETE changed (-1 for other statements).
/// </summary>
class StatementResult
{
    public string[] Names;
    public string[] DeclaredTypes;
    public List<object[]> Rows = new List<object[]>();
    public int Changed = -1;
}

static class SqliteEngine
{
    /// <summary>
    /// The stand-in's GETDATE format; text of this form in an untyped column reads as datetime.
    /// </summary>
    public static readonly Regex DateFormat = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");

    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    static readonly Regex DropTable = new Regex(@"^\s*if\s+exists\s*\(\s*select\s+\*\s+from\s+sysobjects\b.*\)\s*drop\s+table\s+(.+?)\s*$", Options);
    static readonly Regex Rename = new Regex(@"^\s*exec\s+sp_rename\s+'((?:[^']|'')*)'\s*,\s*'((?:[^']|'')*)'\s*$", Options);
    static readonly Regex NPrefix = new Regex(@"(?<![\w@#$])N$", Options);

    /// <summary>
    /// Replacements outside string literals.
    /// </summary>
    static readonly (Regex, string)[] Rules =
    {
        (new Regex(@"\bset\s+IDENTITY_INSERT\s+.*?\s+(ON|OFF)\b", Options), ""),
        (new Regex(@"\[dbo\]\.", Options), ""),
        (new Regex(@"\bINFORMATION_SCHEMA\.TABLES\b", Options),
                "(SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, CASE type WHEN 'table' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE " +
                "FROM sqlite_master WHERE type IN ('table', 'view') AND substr(name, 1, 7) <> 'sqlite_')"),
        (new Regex(@"\bGETDATE\s*\(\s*\)", Options), "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')"),
    };

    public static string Translate(string sql)
    {
        sql = DropTable.Replace(sql, "DROP TABLE IF EXISTS $1");
        sql = Rename.Replace(sql, m => $"ALTER TABLE {QuoteName(m.Groups[1].Value)} RENAME TO {QuoteName(m.Groups[2].Value)}");
        // Odd parts are the string literals, which stay as they are.
        var parts = Regex.Split(sql, "('(?:[^']|'')*')");
        for (int i = 0; i < parts.Length; i += 2)
        {
            // SET IDENTITY_INSERT is removed rather than obeyed, and GETDATE() gives local time as
            // text, unlike SQL Server, which toggles explicit identity values and returns a
            // datetime.
            foreach (var (rule, replacement) in Rules)
                parts[i] = rule.Replace(parts[i], replacement);
            // The N before a literal is dropped, so every literal is plain SQLite text, whereas
            // SQL Server reads N'...' as Unicode and '...' in the database's code page.
            if (i + 1 < parts.Length)
                parts[i] = NPrefix.Replace(parts[i], "");
        }
        return string.Concat(parts);
    }

    static string QuoteName(string literal) => "\"" + literal.Replace("''", "'").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// SQL Server's LIKE: % and _ as wildcards, [...] and [^...] as character sets, ignoring case.
    /// </summary>
    public static bool Like(string pattern, string value)
    {
        var regex = new StringBuilder("^");
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            int end = pattern.IndexOf(']', i + 1);
            if (c == '%')
                regex.Append(".*");
            else if (c == '_')
                regex.Append('.');
            else if (c == '[' && end > i)
            {
                regex.Append('[').Append(pattern[(i + 1)..end].Replace(@"\", @"\\").Replace("[", @"\[")).Append(']');
                i = end;
            }
            else
                regex.Append(Regex.Escape(c.ToString()));
        }
        // Case is always ignored here, whereas SQL Server's LIKE follows the collation of the
        // column or database.
        return Regex.IsMatch(value, regex.Append('$').ToString(), Options);
    }

    /// <summary>
    /// Translates and runs every statement of sql, binding parameters by name (@p0, ...); throws
    /// SQLite's message on the first error.
    /// </summary>
    public static void Run(SqliteConnection connection, string sql, IDictionary<string, object> parameters = null, Action<StatementResult> onResult = null)
    {
        var db = connection.Handle;
        string rest = Translate(sql);
        while (rest.Trim().Length > 0)
        {
            Check(db, raw.sqlite3_prepare_v2(db, rest, out sqlite3_stmt stmt, out string tail));
            bool progress = tail.Length < rest.Length;
            rest = tail;
            using (stmt)
            {
                if (stmt.IsInvalid)
                {
                    if (!progress)
                        break;
                    continue;
                }
                for (int i = 1; i <= raw.sqlite3_bind_parameter_count(stmt); i++)
                {
                    object value = null;
                    parameters?.TryGetValue(raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string(), out value);
                    // Decimal values are bound as double, so digits beyond double precision are
                    // lost, unlike SQL Server's exact decimal.
                    Check(db, value switch
                    {
                        null => raw.sqlite3_bind_null(stmt, i),
                        long l => raw.sqlite3_bind_int64(stmt, i, l),
                        double d => raw.sqlite3_bind_double(stmt, i, d),
                        decimal m => raw.sqlite3_bind_double(stmt, i, (double)m),
                        byte[] b => raw.sqlite3_bind_blob(stmt, i, b),
                        _ => raw.sqlite3_bind_text(stmt, i, value.ToString()),
                    });
                }
                var result = new StatementResult();
                int columns = raw.sqlite3_column_count(stmt);
                result.Names = Enumerable.Range(0, columns).Select(i => raw.sqlite3_column_name(stmt, i).utf8_to_string()).ToArray();
                result.DeclaredTypes = Enumerable.Range(0, columns).Select(i => raw.sqlite3_column_decltype(stmt, i).utf8_to_string()).ToArray();
                int rc;
                while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                    result.Rows.Add(Enumerable.Range(0, columns).Select(i => Value(stmt, i)).ToArray());
                if (rc != raw.SQLITE_DONE)
                    Check(db, rc);
                if (columns == 0 && Regex.IsMatch(raw.sqlite3_sql(stmt).utf8_to_string(), @"^\s*(insert|update|delete)\b", Options))
                    result.Changed = raw.sqlite3_changes(db);
                onResult?.Invoke(result);
            }
        }
    }

    static object Value(sqlite3_stmt stmt, int i) => raw.sqlite3_column_type(stmt, i) switch
    {
        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(stmt, i),
        raw.SQLITE_FLOAT => raw.sqlite3_column_double(stmt, i),
        raw.SQLITE_TEXT => raw.sqlite3_column_text(stmt, i).utf8_to_string(),
        raw.SQLITE_BLOB => raw.sqlite3_column_blob(stmt, i).ToArray(),
        _ => null,
    };

    static void Check(sqlite3 db, int rc)
    {
        if (rc != raw.SQLITE_OK)
            throw new InvalidOperationException(raw.sqlite3_errmsg(db).utf8_to_string());
    }
}
