/*
 * Keeps one connection, opened in the constructor, and at most one transaction. CreateCommand
 * attaches that transaction to every command, so each statement run between BeginTransaction and
 * Commit or Rollback belongs to it. Commit and Rollback clear the field, and HasValidTransaction
 * reads that field, which lets a caller such as DeleteService decide whether to open its own.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace Dorm.Helpers
{
    /// <summary>
    ///     Connection to the database named "Database" in the program's config, whose providerName is a
    ///     factory registered with DbProviderFactories
    /// </summary>
    public class DataAccess : IDisposable
    {
        private readonly DbConnection connection;
        private DbTransaction transaction;

        public DataAccess()
        {
            // With no "Database" entry, settings is null and the next line throws
            // NullReferenceException.
            var settings = ConfigurationManager.ConnectionStrings["Database"];
            this.connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
            this.connection.ConnectionString = settings.ConnectionString;
            this.connection.Open();
        }

        public bool HasValidTransaction { get { return this.transaction != null; } }

        public void BeginTransaction()
        {
            this.transaction = this.connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            // Needs a transaction from BeginTransaction; without one the field is null and this
            // throws.
            this.transaction.Commit();
            this.transaction = null;
        }

        public void RollbackTransaction()
        {
            this.transaction.Rollback();
            this.transaction = null;
        }

        /// <summary>
        /// The caller owns the returned reader and must dispose it; this overload takes no
        /// parameters.
        /// </summary>
        public IDataReader ExecuteReader(string sql)
        {
            return CreateCommand(sql).ExecuteReader();
        }

        /// <param name="parameterValues">Values of the parameters @p0, @p1... that the sql names</param>
        public int ExecuteNonQuery(string sql, params object[] parameterValues)
        {
            using (var command = CreateCommand(sql, parameterValues))
                return command.ExecuteNonQuery();
        }

        public object ExecuteScalar(string sql)
        {
            using (var command = CreateCommand(sql))
                return command.ExecuteScalar();
        }

        private DbCommand CreateCommand(string sql, params object[] parameterValues)
        {
            var command = this.connection.CreateCommand();
            command.CommandText = sql;
            // Null when no transaction is open; SqlClient rejects a command on a connection with a
            // pending transaction unless the command is enlisted here.
            command.Transaction = this.transaction;
            for (int i = 0; i < parameterValues.Length; i++)
            {
                var parameter = command.CreateParameter();
                // Values are numbered by position: ExecuteNonQuery(sql, 5, "x") binds @p0 to 5 and
                // @p1 to "x".
                parameter.ParameterName = "@p" + i;
                parameter.Value = parameterValues[i];
                command.Parameters.Add(parameter);
            }
            return command;
        }

        public void Dispose()
        {
            this.connection.Dispose();
        }
    }
}
