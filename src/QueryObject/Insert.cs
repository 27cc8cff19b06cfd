/*
 * Builds the text of a SQL INSERT for one table, either from an entity's mapped properties or from
 * column/value pairs added one at a time. Values walks the entity's map, skips null values, and
 * turns each property into columns. Plain values become one column, references become a
 * foreign-key ID column, and components are flattened into prefixed columns. ToString lists
 * columns and values in the same order and can append a query for the new identity.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dorm.Helpers;
using Dorm.Maps;

namespace Dorm.QueryObject
{
    public class Insert
    {
        protected string EntityName { get; set; }

        protected object Entity { get; set; }

        protected List<Parameter> PropertyValues { get; set; }

        protected Boolean ShouldGetID { get; set; }

        public Insert()
        {
            PropertyValues = new List<Parameter>();
        }

        public Insert Into(string entityName)
        {
            this.EntityName = entityName;
            return this;
        }

        public Insert Into<T>()
        {
            this.EntityName = typeof(T).Name;
            return this;
        }

        /// <summary>
        /// Replaces any pairs added earlier with Value, so Value calls must come after Values.
        /// HasMany and HasManyToMany mappings produce no columns here.
        /// </summary>
        public Insert Values(object entity)
        {
            this.Entity = entity;
            var entityInfo = new EntityInfo(entity);

            var mappedProperties = MapLocator.GetMap(entity.GetType());
            this.PropertyValues = new List<Parameter>();

            foreach (var m in mappedProperties)
            {
                if (entityInfo.GetValue(m.PropertyName) != null)
                {
                    if (m.MappingType == MappedProperty.MappingTypes.Simple)
                    {
                        var value = entityInfo.GetValue(m.PropertyName);
                        if (value != null)
                        {
                            // Enums are stored as their Int32 value, which matches the int column
                            // type MappedProperty gives them.
                            if (m.PropertyType.IsEnum)
                            {
                                value = Convert.ToInt32(value);
                            }

                            this.PropertyValues.Add(new Parameter { PropertyName = m.PropertyName, PropertyValue = value });
                        }
                    }
                    else if (m.MappingType == MappedProperty.MappingTypes.Reference)
                    {
                        var value = entityInfo.GetValue(m.PropertyName);
                        if (value != null)
                        {
                            var innerEntityInfo = new EntityInfo(value);
                            // A reference becomes the column PropertyName plus "ID", holding the
                            // referenced entity's ID; for example, Author becomes AuthorID.
                            this.PropertyValues.Add(new Parameter { PropertyName = m.PropertyName + "ID", PropertyValue = innerEntityInfo.ID });
                        }
                    }
                    else if (m.MappingType == MappedProperty.MappingTypes.Component)
                    {
                        // Component columns combine the component property name with the inner
                        // property name. Address.City becomes AddressCity, and a reference Country
                        // inside it becomes AddressCountryID, with its ID read through reflection.
                        var componentEntityInfo = new EntityInfo(entityInfo.GetValue(m.PropertyName));
                        var componentProperties = MapLocator.GetMap(componentEntityInfo.EntityType);
                        foreach (var componentProperty in componentProperties)
                        {
                            if (componentProperty.MappingType == MappedProperty.MappingTypes.Simple)
                            {
                                var value = componentEntityInfo.GetValue(componentProperty.PropertyName);
                                if (value != null)
                                {
                                    this.PropertyValues.Add(new Parameter { PropertyName = m.PropertyName + componentProperty.PropertyName, PropertyValue = value });
                                }
                            }
                            else if (componentProperty.MappingType == MappedProperty.MappingTypes.Reference)
                            {
                                var value = componentEntityInfo.GetValue(componentProperty.PropertyName);
                                if (value != null)
                                {
                                    this.PropertyValues.Add(new Parameter { PropertyName = m.PropertyName + componentProperty.PropertyName + "ID", PropertyValue = componentProperty.PropertyType.GetProperty("ID").GetValue(value, null) });
                                }
                            }
                        }
                    }
                }
            }

            return this;
        }

        public Insert Value(string propertyName, Object propertyValue)
        {
            this.PropertyValues.Add(new Parameter { PropertyName = propertyName, PropertyValue = propertyValue });
            return this;
        }

        public Insert ReturnID()
        {
            this.ShouldGetID = true;
            return this;
        }

        /// <summary>
        /// At least one column is needed, because the first pair is read before the loops. Each
        /// PropertyValue is appended by its string form, and that text is what the SQL contains.
        /// For example, Into("Post").Value("Title", v) gives INSERT INTO Post, then (Title and )
        /// VALUES (v on separate lines.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append("INSERT INTO ");
            sb.AppendLine(this.EntityName);

            sb.AppendLine(" (" + this.PropertyValues[0].PropertyName);
            for (int i = 1; i < this.PropertyValues.Count; i++)
            {
                sb.AppendLine(" ," + this.PropertyValues[i].PropertyName);
            }
            sb.AppendLine(" ) VALUES");
            sb.AppendLine(" (" + this.PropertyValues[0].PropertyValue);
            for (int i = 1; i < this.PropertyValues.Count; i++)
            {
                sb.AppendLine(" ," + this.PropertyValues[i].PropertyValue);
            }
            sb.AppendLine(" ) ");

            // SCOPE_IDENTITY() makes the batch return the identity created by this insert, which
            // the save code reads with ExecuteScalar.
            if (this.ShouldGetID)
            {
                sb.AppendLine(" SELECT SCOPE_IDENTITY()");
            }
            return sb.ToString();
        }
    }
}
