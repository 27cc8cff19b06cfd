/*
 * Deletes an entity inside a transaction. MapAndRun opens a transaction only when the connection
 * has none, commits it after the last statement, and on any exception rolls back and rethrows.
 * When the caller already has a transaction, both steps are left to the caller. DeleteEntity walks
 * the map, clearing link rows, then recursing into the loaded children of cascaded HasMany lists,
 * and removing the row itself last, so children go before their parent.
 */
using System;
using System.Collections;
using Dorm.Helpers;
using Dorm.Maps;
using Dorm.QueryObject;

namespace Dorm.Services
{
    /// <summary>
    ///     Deletes an entity with its many-to-many links and its loaded cascaded children
    /// </summary>
    public class DeleteService
    {
        private readonly DataAccess dataAccess;

        public DeleteService(DataAccess _dataAccess)
        {
            dataAccess = _dataAccess;
        }

        public void MapAndRun(object entity)
        {
            // An outer transaction stays open and uncommitted, and the delete's statements join it
            // through DataAccess.
            var autoTransaction = !dataAccess.HasValidTransaction;
            try
            {
                if (autoTransaction)
                    dataAccess.BeginTransaction();

                DeleteEntity(new EntityInfo(entity));

                if (autoTransaction)
                    dataAccess.CommitTransaction();
            }
            catch (Exception)
            {
                if (autoTransaction)
                    dataAccess.RollbackTransaction();
                throw;
            }
        }

        private void DeleteEntity(EntityInfo entityInfo)
        {
            foreach (var propertyMapping in MapLocator.GetMap(entityInfo.EntityType))
            {
                if (propertyMapping.MappingType == MappedProperty.MappingTypes.HasManyToMany)
                {
                    // For Invoice.Tags this clears the InvoiceTag rows whose InvoiceID is the
                    // invoice's ID.
                    var tableName = MappedProperty.GetManyToManyTableName(entityInfo.TypeName, propertyMapping.PropertyType.Name);
                    var deleteLinks = new Delete().From(tableName).Where(entityInfo.TypeName + "ID = @p0");
                    dataAccess.ExecuteNonQuery(deleteLinks.ToString(), entityInfo.ID);
                }
                else if (propertyMapping.MappingType == MappedProperty.MappingTypes.HasMany && propertyMapping.Cascade
                    && entityInfo.GetValue(propertyMapping.PropertyName) != null)
                {
                    foreach (var child in (IEnumerable)entityInfo.GetValue(propertyMapping.PropertyName))
                    {
                        DeleteEntity(new EntityInfo(child));
                    }
                }
            }

            // The row itself goes last, after its links and children.
            var deleteEntity = new Delete().From(entityInfo.TypeName).Where("ID = @p0");
            dataAccess.ExecuteNonQuery(deleteEntity.ToString(), entityInfo.ID);
        }
    }
}
