// Stands in for SQL Server, which can't be had on these machines: a DbProviderFactory whose connections
// are SQLite connections (the connection string is SQLite's) that run the T-SQL Dorm emits.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class SqlServerStandInFactory : DbProviderFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        public override DbConnection CreateConnection()
        {
            return new StandInConnection();
        }
    }

    internal class StandInConnection : SqliteConnection
    {
        public override SqliteCommand CreateCommand()
        {
            return new StandInCommand { Connection = this, CommandTimeout = this.DefaultTimeout, Transaction = this.Transaction };
        }
    }

    internal class StandInCommand : SqliteCommand
    {
        public override string CommandText
        {
            get { return base.CommandText; }
            set { base.CommandText = ToSqlite(value); }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new StandInDataReader(base.ExecuteDbDataReader(behavior));
        }

        public override object ExecuteScalar()
        {
            using (var reader = this.ExecuteDbDataReader(CommandBehavior.Default))
                return reader.Read() ? reader.GetValue(0) : null;
        }

        /// <summary>
        ///     Rewrites what SQLite doesn't take of T-SQL, outside the string literals
        /// </summary>
        private static string ToSqlite(string sql)
        {
            // The even parts of a split on ' lie outside the literals, also where a literal holds ''
            var parts = sql.Split('\'');
            var limit = "";
            for (int i = 0; i < parts.Length; i += 2)
            {
                var part = parts[i];
                if (i > 0 && i < parts.Length - 1 && part.Trim() == "+")
                    part = " || ";
                var top = Regex.Match(part, @"\bTOP \((\d+)\)", RegexOptions.IgnoreCase);
                if (top.Success)
                {
                    limit = " LIMIT " + top.Groups[1].Value;
                    part = part.Remove(top.Index, top.Length);
                }
                part = Regex.Replace(part, @"\s*\bSELECT SCOPE_IDENTITY\(\)", "; SELECT last_insert_rowid()", RegexOptions.IgnoreCase);
                part = Regex.Replace(part, @"\bbigint IDENTITY\(1,1\) PRIMARY KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
                // SQL Server's default collation compares text case-insensitively
                parts[i] = Regex.Replace(part, @"\bvarchar(\(\d+\))?", "$0 COLLATE NOCASE", RegexOptions.IgnoreCase);
            }
            return string.Join("'", parts).TrimEnd() + limit;
        }
    }
}
