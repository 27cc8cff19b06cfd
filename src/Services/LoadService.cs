/*
 * Loads related objects into entities that are already in memory, with one query per entity for
 * each requested property. Load reads the property's mapping kind and builds SQL for a reference,
 * one-to-many or many-to-many relation. It runs the SQL through DataAccess and DbToEntityMapper
 * and assigns the result to the property. LoadAll repeats Load for every such property. The map
 * list comes from the first entity list seen and is kept in EntityMaps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dorm.Helpers;
using Dorm.Maps;

namespace Dorm.Services
{
    public class LoadService
    {
        /// <summary>
        /// Set once from the first list's type and never refreshed, so reusing one instance for
        /// another entity type keeps the old maps unless reassigned.
        /// </summary>
        public List<MappedProperty> EntityMaps { get; set; }
        private readonly DataAccess dataAccess;

        public LoadService(DataAccess _dataAccess)
        {
            dataAccess = _dataAccess;
        }

        /// <summary>
        /// Every item is treated as the first item's type, and an empty list is returned at once.
        /// propertyToLoadName must name a mapped property, because a null loadProperty is
        /// dereferenced.
        /// </summary>
        public IList Load(string propertyToLoadName, IList entitiesToFill)
        {
            if (entitiesToFill.Count == 0) return entitiesToFill;

            var entityType = entitiesToFill[0].GetType();

            if (EntityMaps == null)
            {
                EntityMaps = MapLocator.GetMap(entityType);
            }

            var loadProperty = EntityMaps.FirstOrDefault(m => m.PropertyName == propertyToLoadName);

            // For a reference this is the property's type; otherwise it is the first generic
            // argument, such as Order for List<Order>.
            var propertyToLoadType = loadProperty.MappingType ==
                                     MappedProperty.MappingTypes.Reference
                                         ? entityType.GetProperty(propertyToLoadName).PropertyType
                                         : entityType.GetProperty(propertyToLoadName).PropertyType.GetGenericArguments()[0];

            var propertyToLoadTypeName = propertyToLoadType.Name;

            foreach (var entity in entitiesToFill)
            {
                var sql = string.Empty;

                var entityId = entityType.GetProperty("ID").GetValue(entity, null).ToString();

                if (loadProperty.MappingType == MappedProperty.MappingTypes.Reference)
                {
                    // For Order.Customer with ID 7 this yields SELECT Customer.* FROM Customer
                    // WHERE ID = (SELECT CustomerID FROM Order WHERE ID = 7).
                    var foreignKeySql = "SELECT " + propertyToLoadName + "ID FROM " + entityType.Name +
                                        " WHERE ID = " + entityId;

                    sql = "SELECT " + propertyToLoadTypeName + ".* FROM " + propertyToLoadTypeName +
                          " WHERE ID = (" + foreignKeySql + ")";
                }
                else if (loadProperty.MappingType == MappedProperty.MappingTypes.HasMany)
                {
                    var loadPropertyMaps = MapLocator.GetMap(propertyToLoadType);
                    // The inverse is the child map's first property whose type is the parent type.
                    // Its name plus ID is the foreign-key column, so Customer gives CustomerID.
                    var inverseProperty = loadPropertyMaps.FirstOrDefault(m => m.PropertyType == entityType);
                    var inversePropertyName = inverseProperty.PropertyName;

                    sql = "SELECT " + propertyToLoadTypeName + ".* FROM " + propertyToLoadTypeName +
                          " WHERE " + inversePropertyName + "ID = " + entityId;
                }
                else if (loadProperty.MappingType == MappedProperty.MappingTypes.HasManyToMany)
                {
                    var tableName = MappedProperty.GetManyToManyTableName(entityType.Name, propertyToLoadTypeName);
                    // For parent Student and target Course, link-table rows are joined to Course
                    // on CourseID and filtered on StudentID.
                    sql = "SELECT " + propertyToLoadTypeName + ".* FROM " + tableName +
                          " INNER JOIN " + propertyToLoadTypeName + " ON " + propertyToLoadTypeName + ".ID = " +
                          tableName + "." + propertyToLoadTypeName + "ID" +
                          " WHERE " + tableName + "." + entityType.Name + "ID = " + entityId;
                }

                // A reference is read into a temporary List<T>. A collection property's declared
                // type is instantiated, so it must be a concrete list type with a parameterless
                // constructor.
                var propertyType = loadProperty.MappingType == MappedProperty.MappingTypes.Reference
                                       ? typeof (List<>).MakeGenericType(
                                           entityType.GetProperty(propertyToLoadName).PropertyType)
                                       : entityType.GetProperty(propertyToLoadName).PropertyType;

                if (propertyType.IsInterface) throw new Exception("Property " + loadProperty.PropertyName + " should be of type List<T> (cannot be an interface).");

                var list = (IList) Activator.CreateInstance(propertyType);
                list = new DbToEntityMapper().Map(propertyToLoadType, list, dataAccess.ExecuteReader(sql));
                // A reference takes the first row or null, while a collection receives the whole
                // list.
                var replaceValue = loadProperty.MappingType == MappedProperty.MappingTypes.Reference
                                       ? (list.Count > 0 ? list[0] : null)
                                       : list;
                entityType.GetProperty(propertyToLoadName)
                    .SetValue(entity, replaceValue, null);
            }
            return entitiesToFill;
        }

        /// <summary>
        /// Loads every reference, one-to-many and many-to-many property, so the number of queries
        /// is the number of entities times the number of such properties.
        /// </summary>
        internal void LoadAll(IList entitiesToFill)
        {
            if (entitiesToFill.Count == 0) return;

            var entityType = entitiesToFill[0].GetType();

            if (EntityMaps == null)
            {
                EntityMaps = MapLocator.GetMap(entityType);
            }

            foreach (var map in EntityMaps
                .Where(m => m.MappingType == MappedProperty.MappingTypes.Reference
                    || m.MappingType == MappedProperty.MappingTypes.HasMany
                    || m.MappingType == MappedProperty.MappingTypes.HasManyToMany))
            {
                Load(map.PropertyName, entitiesToFill);
            }
        }
    }
}
