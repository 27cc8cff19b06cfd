/*
 * Runs a Query<T> and returns the entities it finds, first mapping the main result set and then
 * loading each property named in PropertiesToLoad, in list order.
 */
using System.Collections.Generic;
using Dorm.Helpers;
using Dorm.QueryObject;
using Dorm.Maps;

namespace Dorm.Services
{
    /// <summary>
    /// Construye una lista en base a la consulta.
    /// </summary>
    public class FindService
    {
        private DataAccess dataAccess;

        public FindService(DataAccess _dataAccess)
        {
            dataAccess = _dataAccess;
        }

        public List<T> Find<T>(Query<T> query)
        {
            // A transaction is opened here only when none is valid, and only that transaction is
            // committed or rolled back here, so one opened by the caller stays under the caller's
            // control.
            var autoTransaction = !dataAccess.HasValidTransaction;
            try
            {
                if (autoTransaction)
                    dataAccess.BeginTransaction();

                // The rows come from query.ToString(), and with IncludeAlias they are read through
                // Entity_Property column aliases.
                var list = new DbToEntityMapper
                {
                    IncludeAlias = true
                }.Map(typeof(T), new List<T>(), dataAccess.ExecuteReader(query.ToString())) as List<T>;

                if (query.PropertiesToLoad != null)
                {
                    var entityMaps = MapLocator.GetMap<T>();

                    foreach (var propertyToLoad in query.PropertiesToLoad)
                    {
                        // Each LoadService call receives the list returned by the previous call
                        // and gives back a list that replaces it.
                        list = new LoadService(dataAccess)
                        {
                            EntityMaps = entityMaps

                        }.Load(propertyToLoad, list) as List<T>;
                    }
                }

                if (autoTransaction)
                    dataAccess.CommitTransaction();

                return list;
            }
            catch
            {
                // Rolls back only a transaction opened here, then rethrows the original exception.
                if (autoTransaction)
                    dataAccess.RollbackTransaction();
                throw;
            }
        }
    }
}
