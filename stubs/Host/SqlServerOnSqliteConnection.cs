/*
 * Stands in for SQL Server, which no package registry serves, with a SQLite database
 * (Microsoft.Data.Sqlite). Commands rewrite the T-SQL forms that the seeder's migration and
 * repository use into SQLite before they run, so their SQL stays as written: the IF NOT EXISTS
 * ... BEGIN ... END table guard, SELECT TOP n, GETUTCDATE(), NEWID() and TRUNCATE TABLE. Guids
 * are stored as 16-byte blobs and read back through a Dapper type handler.
 */
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;

namespace RenleTra.Optimizely.ContentSeeder.Stubs;

/// <summary>A SQLite connection whose commands accept the seeder's T-SQL.</summary>
/// <param name="connectionString">A SQLite connection string, e.g. <c>Data Source=seeder.db</c>.</param>
public sealed partial class SqlServerOnSqliteConnection(string connectionString) : SqliteConnection(connectionString)
{
    static SqlServerOnSqliteConnection()
    {
        // SQLite hands Guid columns back as blobs, which Dapper's built-in Guid mapping cannot read.
        SqlMapper.RemoveTypeMap(typeof(Guid));
        SqlMapper.AddTypeHandler(new GuidHandler());
    }

    /// <summary>Turns the T-SQL forms the seeder uses into their SQLite equivalents.</summary>
    /// <param name="sql">The T-SQL text.</param>
    /// <returns>SQL that SQLite runs.</returns>
    public static string Rewrite(string sql)
    {
        // The guarded batch becomes its body, with every CREATE guarded on its own.
        sql = TableGuard().Replace(sql, m => m.Groups["body"].Value
            .Replace("CREATE TABLE ", "CREATE TABLE IF NOT EXISTS ", StringComparison.Ordinal)
            .Replace("CREATE INDEX ", "CREATE INDEX IF NOT EXISTS ", StringComparison.Ordinal));
        sql = Top().Replace(sql, m => $"SELECT {m.Groups["rest"].Value} LIMIT {m.Groups["n"].Value}");
        sql = Truncate().Replace(sql, "DELETE FROM ");
        return sql
            .Replace("GETUTCDATE()", "(strftime('%Y-%m-%d %H:%M:%f', 'now'))", StringComparison.OrdinalIgnoreCase)
            .Replace("NEWID()", "(randomblob(16))", StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    protected override DbCommand CreateDbCommand() => new RewritingCommand { Connection = this };

    [GeneratedRegex(@"IF\s+NOT\s+EXISTS\s*\(\s*SELECT\s+1\s+FROM\s+INFORMATION_SCHEMA\.TABLES\s+WHERE\s+TABLE_NAME\s*=\s*'\w+'\s*\)\s*BEGIN(?<body>.*)END", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex TableGuard();

    [GeneratedRegex(@"SELECT\s+TOP\s+(?<n>\d+)\s+(?<rest>.*)", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Top();

    [GeneratedRegex(@"TRUNCATE\s+TABLE\s+", RegexOptions.IgnoreCase)]
    private static partial Regex Truncate();

    /// <summary>A SQLite command that rewrites its text when it is set.</summary>
    private sealed class RewritingCommand : SqliteCommand
    {
        /// <inheritdoc />
        [System.Diagnostics.CodeAnalysis.AllowNull]
        public override string CommandText
        {
            get => base.CommandText;
            set => base.CommandText = Rewrite(value ?? string.Empty);
        }
    }

    /// <summary>Writes Guids as blobs and reads them from blobs or text.</summary>
    private sealed class GuidHandler : SqlMapper.TypeHandler<Guid>
    {
        /// <inheritdoc />
        public override void SetValue(IDbDataParameter parameter, Guid value)
        {
            parameter.DbType = DbType.Binary;
            parameter.Value = value.ToByteArray();
        }

        /// <inheritdoc />
        public override Guid Parse(object value) => value is byte[] bytes ? new Guid(bytes) : Guid.Parse((string)value);
    }
}
