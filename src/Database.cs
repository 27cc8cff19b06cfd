using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Dorm.Helpers;
using Dorm.Maps;
using Dorm.QueryObject;
using Dorm.Services;

namespace Dorm
{
    /// <summary>
    /// Database owns one DataAccess and hands it to a new service on every call, so a transaction
    /// begun here covers every query and save run through this instance until it is committed or
    /// rolled back.
    /// </summary>
    public class Database : IDisposable
    {
        private DataAccess dataAccess;

        public Database()
        {
            this.dataAccess = new DataAccess();
        }

        /// <summary>
        ///     Creates new database access
        /// </summary>
        public void OpenConnection() { this.dataAccess = new DataAccess(); }

        /// <summary>
        ///     Closes this database connection. It wont be able to run queries.
        /// </summary>
        public void CloseConnection() { this.dataAccess.Dispose(); }

        /// <summary>
        ///     Starts a new transaction
        /// </summary>
        public void BeginTransaction() { this.dataAccess.BeginTransaction(); }

        /// <summary>
        ///     Commits the current transaction
        /// </summary>
        public void CommitTransaction() { this.dataAccess.CommitTransaction(); }

        /// <summary>
        ///     Cancels the current transaction
        /// </summary>
        public void RollbackTransaction() { this.dataAccess.RollbackTransaction(); }

        /// <summary>
        ///     Executes any sql statement and returns a DataReader with the <a href="http://en.wikipedia.org/wiki/Net_Data_Provider">.Net DataProvider</a> result. Use this method only for
        ///     advanced sql statements.
        /// </summary>
        /// <param name="sql">Sql that will be executed</param>
        /// <returns>
        ///     Returns a <a href="http://en.wikipedia.org/wiki/Net_Data_Provider">.Net DataProvider</a> dependant
        ///     IDataReader
        /// </returns>
        public System.Data.IDataReader ExecuteQuery(string sql) { return this.dataAccess.ExecuteReader(sql); }

        /// <summary>
        ///     Executes any sql statement and returns the number of rows affected
        /// </summary>
        /// <param name="sql">Sql that will be executed</param>
        /// <returns>Retuns the amount of rows affected</returns>
        public int ExecuteNonQuery(string sql) { return this.dataAccess.ExecuteNonQuery(sql); }

        /// <summary>
        ///     Executes any of the aggregate sql statements (sum, count)
        /// </summary>
        /// <param name="sql">Sql that will be executed</param>
        /// <returns>Retuns the aggregated information</returns>
        public object ExecuteScalar(string sql) { return this.dataAccess.ExecuteScalar(sql); }

        /// <summary>
        ///     Selects the first entry of the executes Query and returns it
        /// </summary>
        /// <param name="query">Query that will be executed.</param>
        /// <returns>First entry of the executed query. Null if no entry was found</returns>
        public T First<T>(Query<T> query)
        {
            // Top(1) limits the query to one row before listing. When nothing matches, default(T)
            // is returned, which is null for reference types.
            var result = this.List(query.Top(1));
            if (result.Count > 0)
            {
                return result[0];
            }

            return default(T);
        }

        /// <summary>
        ///     Executes the current query.
        /// </summary>
        /// <returns>Objects of queried Type</returns>
        public List<T> List<T>(Query<T> query)
        {
            // A new FindService per call keeps no state between queries; only the shared
            // DataAccess carries over.
            var findService = new FindService(this.dataAccess);
            return findService.Find(query);
        }

        /// <summary>
        ///     Stores the entity by mapping it to a sintetic insert or update query, together with its cascaded children
        /// </summary>
        /// <returns>True if the entity was stored</returns>
        public bool Save<T>(T entity)
        {
            // SaveService begins and commits its own transaction only when none is open. After
            // BeginTransaction it runs inside the caller's transaction and leaves commit or
            // rollback to the caller.
            var saveService = new SaveService<T>(this.dataAccess);
            return saveService.MapAndRun(entity);
        }

        /// <summary>
        ///     Executes a sintetic Query that deletes the entity queried
        /// </summary>
        /// <param name="entity">The entity to delete</param>
        public void Delete<T>(T entity)
        {
            var deleteService = new DeleteService(this.dataAccess);
            deleteService.MapAndRun(entity);
        }

        /// <summary>
        ///     Executes a sintetic Query that deletes the queried Entities
        /// </summary>
        public void DeleteAll<T>(Query<T> query)
        {
            // LoadAll loads every matching entity, and each one is then deleted separately through
            // DeleteService, so one delete runs per entity rather than a single set-based
            // statement.
            List(query.LoadAll()).ForEach(e => new DeleteService(this.dataAccess).MapAndRun(e));
        }

        /// <summary>
        /// The properties to compare are passed as lambdas, and the uniqueness check itself is left
        /// to UniqueService.
        /// </summary>
        public Boolean IsUnique<T>(T entity, params Expression<Func<T, object>>[] propertiesToCheck)
        {
            var uniqueService = new UniqueService(this.dataAccess);
            return uniqueService.IsUnique(entity,propertiesToCheck);
        }

        /// <summary>
        ///     Checks if an entity exists in the database
        /// </summary>
        /// <param name="ID">ID of the entity</param>
        public Boolean Exists<T>(long ID) { return Count(new Query<T>().GetID(ID)) > 0; }

        /// <summary>
        ///     Checks if there are at least 1 entity returned by the queryable
        /// </summary>
        /// <returns>True at least one entity satisfies the query Criterea. False if not </returns>
        public Boolean Any<T>(Query<T> query) { return Count(query) > 0; }

        /// <summary>
        ///     Executes a sintetic already set to only load Count()
        /// </summary>
        /// <returns>Number of entities returned by the database based on the queryable</returns>
        public Int64 Count<T>(Query<T> query) { return Convert.ToInt64(ExecuteScalar(query.Count().ToString())); }

        public void Load<T>(T entityToFill, Expression<Func<T, object>> propertyToLoad)
        {
            // A single entity is wrapped in a one-element list so both overloads share one load
            // path.
            this.Load(new List<T>() { entityToFill }, propertyToLoad);
        }

        public void Load<T>(List<T> entitiesToFill, Expression<Func<T, object>> propertyToLoad)
        {
            // The lambda is reduced to a name by LambdaParser, so only "Property" or
            // "Parent.Property" forms reach LoadService.
            new LoadService(this.dataAccess).Load(LambdaParser.GetFieldName(propertyToLoad), entitiesToFill);
        }

        public void LoadAll<T>(T entityToFill)
        {
            this.LoadAll(new List<T>() { entityToFill });
        }

        public void LoadAll<T>(List<T> entitiesToFill)
        {
            new LoadService(this.dataAccess).LoadAll(entitiesToFill);
        }

        /// <summary>
        /// With no page size given, PageService decides the page length.
        /// </summary>
        public List<T> ListPage<T>(Query<T> query, int selectedPage, out Int64 totalRecords) { return new PageService(this.dataAccess).ListPage(query, selectedPage, out totalRecords); }

        public List<T> ListPage<T>(Query<T> query, int selectedPage, int pageSize, out Int64 totalRecords) { return new PageService(this.dataAccess).ListPage(query, selectedPage, pageSize, out totalRecords); }

        public string ScriptAll() { return new ScriptService().ScriptAll(); }

        /// <summary>
        /// Only builds the CREATE script text for T. Nothing is executed.
        /// </summary>
        public string ScriptTable<T>() { return new Create(typeof(T)).ToString(); }

        /// <summary>
        /// Closing the access on Dispose lets a using block end the connection.
        /// </summary>
        public void Dispose() { CloseConnection(); }
    }
}
