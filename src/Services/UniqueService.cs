/*
 * Checks that no other stored row of T shares the entity's values on the given properties, by
 * counting rows with one equality filter per property.
 */
using System;
using System.Linq.Expressions;
using Dorm.Helpers;

namespace Dorm.Services
{
    internal class UniqueService
    {
        private readonly DataAccess dataAccess;

        public UniqueService(DataAccess _dataAccess)
        {
            dataAccess = _dataAccess;
        }

        public bool IsUnique<T>(T entity, Expression<Func<T, object>>[] propertiesToCheck)
        {
            var entityInfo = new EntityInfo(entity);
            var query = new Dorm.QueryObject.Query<T>().Count();

            foreach (var expression in propertiesToCheck)
            {
                var propertyToCheckName = LambdaParser.GetFieldName(expression);
                query.Filter(expression).Equals(entityInfo.GetValue(propertyToCheckName));
            }

            // Excluding the entity's own ID lets a saved entity pass against itself; a count of
            // zero means unique.
            query.Filter(typeof (T).Name + ".ID").NotEquals(entityInfo.ID);

            return Convert.ToInt32(dataAccess.ExecuteScalar(query.ToString())) == 0;
        }
    }
}
