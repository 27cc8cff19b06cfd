/*
 * Turns the rows of an IDataReader into entity objects, reading each column by name. Map drives
 * the loop and closes and disposes the reader. FillEntity fills one object in three passes: the ID
 * and simple properties, then references whose columns appear in the result, then components. When
 * IncludeAlias is true, column names carry an alias prefix, as in Person_Name; otherwise they are
 * plain, as in Name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Dorm.Helpers;
using Dorm.Maps;

namespace Dorm.Services
{
    public class DbToEntityMapper
    {
        /// <summary>
        /// When true, columns are read as alias + "_" + name and the ID as alias + "_ID"; the
        /// top-level alias is the entity type's name.
        /// </summary>
        public bool IncludeAlias { get; set; }

        /// <summary>
        /// Adds one object per row to the caller's list and returns that same list; a row whose ID
        /// is DBNull adds null. A reader that is already closed is only disposed, and the list is
        /// left unchanged.
        /// </summary>
        public IList Map(Type entityType, IList entityList, IDataReader dataReader)
        {
            if (!dataReader.IsClosed)
            {
                try
                {
                    while (dataReader.Read())
                    {
                        List<MappedProperty> mappedProperties;
                        var entity = FillEntity(entityType, dataReader, out mappedProperties, entityType.Name);
                        entityList.Add(entity);
                    }
                    dataReader.Close();
                }
                catch (Exception)
                {
                    // The reader is closed before the exception propagates unchanged; Dispose is
                    // skipped on this path.
                    dataReader.Close();
                    throw;
                }
            }
            dataReader.Dispose();
            return entityList;
        }

        private object FillEntity(Type type, IDataReader dataReader, out List<MappedProperty> mappedProperties, string alias)
        {
            // Entity
            var entity = FillEntityScalars(type, dataReader, out mappedProperties, alias);
            if (entity == null) return null;

            // References
            FillEntityReferences(dataReader, mappedProperties, entity);

            // Components
            FillEntityComponents(alias, dataReader, mappedProperties, entity);

            return entity;
        }

        /// <summary>
        /// Needs a public parameterless constructor and an ID property. Returns null when the ID
        /// column is DBNull, and FillEntity then skips the rest. The reader's indexer is used
        /// without a check, so every simple property needs a column in the result.
        /// </summary>
        private object FillEntityScalars(Type type, IDataReader dataReader, out List<MappedProperty> mappedProperties, string alias)
        {
            mappedProperties = MapLocator.GetMap(type);
            var entity = Activator.CreateInstance(type);

            var aliasToCompare = IncludeAlias ? alias + "_ID" : "ID";
            if (dataReader[aliasToCompare] == DBNull.Value) return null;

            type.GetProperty("ID").SetValue(entity, dataReader[aliasToCompare], null);

            foreach (var property in mappedProperties.Where(m => m.MappingType == MappedProperty.MappingTypes.Simple))
            {
                var aliasedProperty = IncludeAlias ? alias + "_" + property.PropertyName : property.PropertyName;
                var value = dataReader[aliasedProperty];

                // Values are assigned as read, without conversion, so the column's runtime type
                // must fit the property. A DBNull value leaves the property at its default.
                if (value != null && value != DBNull.Value)
                {
                    var info = type.GetProperty(property.PropertyName);
                    if (info != null)
                        info.SetValue(entity, value, null);
                }
            }

            return entity;
        }

        /// <summary>
        /// Fills only the scalars of each reference. In a DataTable.Select pattern the underscore
        /// is literal, so the check looks for a column that starts with, for example, Owner_. A
        /// reference whose ID is DBNull is left unset.
        /// </summary>
        private void FillEntityReferences(IDataReader dataReader, List<MappedProperty> mappedProperties, object entity)
        {
            foreach (var property in mappedProperties.Where(m => m.MappingType == MappedProperty.MappingTypes.Reference))
            {
                // Check if reference was included in SELECT
                if (dataReader.GetSchemaTable().Select("ColumnName Like '" + property.PropertyName + "_%'").Length > 0)
                {
                    List<MappedProperty> subMappedProperties;
                    var value = FillEntityScalars(property.PropertyType, dataReader, out subMappedProperties, property.PropertyName);
                    if (value != null)
                    {
                        entity.GetType().GetProperty(property.PropertyName).SetValue(entity, value, null);
                    }
                }
            }
        }

        /// <summary>
        /// The presence check matches any column that contains the component name. Simple members
        /// are read from AddressStreet, or from Person_Address_Street under IncludeAlias. Component
        /// references always use the alias Address_City and go through the full FillEntity. The
        /// component is assigned even when none of its columns held a value.
        /// </summary>
        private void FillEntityComponents(string alias, IDataReader dataReader, List<MappedProperty> mappedProperties, object entity)
        {
            foreach (var component in mappedProperties.Where(m => m.MappingType == MappedProperty.MappingTypes.Component))
            {
                if (dataReader.GetSchemaTable().Select("ColumnName Like '%" + component.PropertyName + "%'").Length > 0)
                {
                    var componentMap = MapLocator.GetMap(component.PropertyType);
                    var componentInstance = Activator.CreateInstance(component.PropertyType);
                    foreach (var property in componentMap.Where(p => p.MappingType == MappedProperty.MappingTypes.Simple))
                    {
                        var aliasedProperty = IncludeAlias ? alias + "_" + component.PropertyName + "_" + property.PropertyName : component.PropertyName + property.PropertyName;
                        var value = dataReader[aliasedProperty];

                        if (value != null && value != DBNull.Value)
                        {
                            var info = component.PropertyType.GetProperty(property.PropertyName);
                            if (info != null)
                                info.SetValue(componentInstance, value, null);
                        }
                    }

                    foreach (var property in componentMap.Where(m => m.MappingType == MappedProperty.MappingTypes.Reference))
                    {
                        var aliasedProperty = component.PropertyName + "_" + property.PropertyName;
                        // Check if reference was included in SELECT
                        if (dataReader.GetSchemaTable().Select("ColumnName Like '" + aliasedProperty + "_%'").Length > 0)
                        {
                            List<MappedProperty> subMappedProperties;
                            var value = FillEntity(property.PropertyType, dataReader, out subMappedProperties, aliasedProperty);
                            if (value != null)
                            {
                                componentInstance.GetType().GetProperty(property.PropertyName).SetValue(componentInstance, value, null);
                            }
                        }
                    }

                    entity.GetType().GetProperty(component.PropertyName).SetValue(entity, componentInstance, null);
                }
            }
        }
    }
}
