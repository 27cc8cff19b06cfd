/*
 * Writes an entity and its cascaded collections through the shared DataAccess, inside one
 * transaction. MapAndRun chooses insert or update from the entity's new state. The insert path
 * stores the generated ID on the entity before handling children. The update path reconciles each
 * cascaded collection with the stored rows, inserting, updating, linking and deleting as needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dorm.Helpers;
using Dorm.Maps;
using Dorm.QueryObject;

namespace Dorm.Services
{
    public class SaveService<T>
    {
        protected DataAccess DataAccess { get; set; }

        public SaveService(DataAccess dataAccess)
        {
            this.DataAccess = dataAccess;
        }

        public Boolean MapAndRun(T entity)
        {
            var entityInfo = new EntityInfo(entity);
            // Only a transaction started here is committed or rolled back here. When the caller
            // already holds one, this save joins it and leaves the outcome to the caller.
            Boolean autoTransaction = !this.DataAccess.HasValidTransaction;
            try
            {
                if (autoTransaction)
                    this.DataAccess.BeginTransaction();

                Boolean result;
                if (entityInfo.IsNew())
                    result = ManageEntityInsert(entityInfo);
                else
                    result = ManageEntityUpdate(entityInfo);

                if (autoTransaction)
                    this.DataAccess.CommitTransaction();

                return result;
            } catch (Exception)
            {
                if (autoTransaction)
                    this.DataAccess.RollbackTransaction();
                // The exception is rethrown after rollback, so a failed save reaches the caller
                // instead of returning false.
                throw;
            }
        }

        private Boolean ManageEntityInsert(EntityInfo entityInfo)
        {
            var entityMappings = MapLocator.GetMap(entityInfo.EntityType);
            var insertNewQuery = new Insert().Into(entityInfo.TypeName).Values(entityInfo.InnerEntity).ReturnID();
            // The ID is assigned before children are processed, so the join-table rows written
            // below can carry the parent's ID.
            entityInfo.ID = Convert.ToInt64(this.DataAccess.ExecuteScalar(insertNewQuery.ToString()));

            //Save childs
            foreach (var propertyMapping in entityMappings.FindAll(m => m.Cascade))
            {
                if (entityInfo.GetValue(propertyMapping.PropertyName) != null)
                {
                    // Each cascaded value is enumerated as a collection, and BindParentReference
                    // is called on every child before that child is written.
                    var children = (entityInfo.GetValue(propertyMapping.PropertyName) as IEnumerable);
                    foreach (var child in children)
                    {
                        var childInfo = new EntityInfo(child);
                        entityInfo.BindParentReference(child);

                        if (propertyMapping.MappingType == MappedProperty.MappingTypes.HasMany)
                        {
                            // On this path HasMany children are always inserted, and each insert
                            // recurses through the child's own cascades.
                            ManageEntityInsert(childInfo);
                        }
                        else if (propertyMapping.MappingType == MappedProperty.MappingTypes.HasManyToMany)
                        {
                            var tableName = MappedProperty.GetManyToManyTableName(entityInfo.TypeName, propertyMapping.PropertyType.Name);
                            // Many-to-many children are only linked here, not saved. One row goes
                            // into the join table with ParentTypeID and ChildTypeID columns, using
                            // the child's current ID.
                            var relationInsert = new Insert().Into(tableName).Value(entityInfo.TypeName + "ID", entityInfo.ID).Value(childInfo.TypeName +"ID", childInfo.ID);
                            this.DataAccess.ExecuteNonQuery(relationInsert.ToString());
                        }
                    }
                }

            }

            return entityInfo.ID > 0;
        }

        private Boolean ManageEntityUpdate(EntityInfo entityInfo)
        {
            var entityMappings = MapLocator.GetMap(entityInfo.EntityType);
            var updateQuery = new Update(entityInfo.TypeName).Set(entityInfo.InnerEntity);
            // Success means at least one row was updated. Children are merged whatever this result
            // is.
            var success = this.DataAccess.ExecuteNonQuery(updateQuery.ToString()) > 0;

            //Save childs
            foreach (var propertyMapping in entityMappings.FindAll(m => m.Cascade))
            {
                if (entityInfo.GetValue(propertyMapping.PropertyName) != null)
                {
                    var newChildList = (IList)entityInfo.GetValue(propertyMapping.PropertyName);
                    MergeCurrentAndNewList(entityInfo, propertyMapping, newChildList);
                }
            }

            return success;
        }

        private void MergeCurrentAndNewList(EntityInfo entityInfo, MappedProperty childProperty, IList newChildList)
        {
            var newChildrenIDs = new List<long>();
            var tableName = MappedProperty.GetManyToManyTableName(entityInfo.TypeName, childProperty.PropertyType.Name);
            // Many-to-many links are replaced wholesale. Every link row for this parent is
            // deleted, then one row is inserted for each child in the new list.
            if (childProperty.MappingType == MappedProperty.MappingTypes.HasManyToMany)
            {
                var deleteQuery = 
                    new Delete().From(tableName)
                                .Where(entityInfo.TypeName + "ID = " + entityInfo.ID);

                this.DataAccess.ExecuteNonQuery(deleteQuery.ToString());   
            }

            foreach (var newChild in newChildList)
            {
                var childInfo = new EntityInfo(newChild);
                if (childProperty.MappingType == MappedProperty.MappingTypes.HasMany)
                {
                    entityInfo.BindParentReference(newChild);
                    if (!childInfo.IsNew())
                        ManageEntityUpdate(childInfo);
                    else
                        ManageEntityInsert(childInfo);
                }
                else if (childProperty.MappingType == MappedProperty.MappingTypes.HasManyToMany)
                {
                    var relationInsert = new Insert().Into(tableName).Value(entityInfo.TypeName + "ID", entityInfo.ID).Value(childInfo.TypeName + "ID", childInfo.ID);
                    this.DataAccess.ExecuteNonQuery(relationInsert.ToString());     
                }

                // IDs are collected after the insert or update, so a newly inserted child already
                // carries its generated ID and is not deleted below.
                newChildrenIDs.Add(childInfo.ID);
            }

            //delete removed children
            if (childProperty.MappingType == MappedProperty.MappingTypes.HasMany)
            {

                var mappedProperties = MapLocator.GetMap(childProperty.PropertyType);
                // The child type's map is searched for the property whose type is the parent type.
                // Its name plus ID is the foreign-key column used to find the stored children.
                var mappedProperty = mappedProperties.Find(m => m.PropertyType == entityInfo.EntityType);

                var sql = "SELECT * FROM " + childProperty.PropertyType.Name + " WHERE " + mappedProperty.PropertyName + "ID = " + entityInfo.ID;

                var currentChildren = (IList)Activator.CreateInstance(newChildList.GetType());
                currentChildren = new DbToEntityMapper().Map(childProperty.PropertyType, currentChildren, this.DataAccess.ExecuteReader(sql));

                foreach (var existingChild in currentChildren)
                {
                    var existingChildInfo = new EntityInfo(existingChild);
                    // Example: stored children 1, 2 and 3, with a new list holding 1, 3 and a new
                    // child that gets ID 4, give collected IDs {1, 3, 4}, so only child 2 is
                    // deleted.
                    if (!newChildrenIDs.Contains(existingChildInfo.ID))
                    {
                        new DeleteService(this.DataAccess).MapAndRun(existingChild);
                    }
                }
            }

        }
    }
}
