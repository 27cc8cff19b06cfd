/*
 * Builds the text of an SQL UPDATE statement through chained calls that each return the same
 * instance. Assignments come either one at a time from Set(name, value) or all at once from
 * Set(entity), which walks the entity's map, flattens references and components into column names
 * and adds a filter on the entity's ID. Conditions come from Filter calls or a raw Where string,
 * and ToString joins everything into lines, putting each value into the text through plain string
 * concatenation.
 */
using System.Collections.Generic;
using System.Text;
using Dorm.Helpers;
using Dorm.Maps;

namespace Dorm.QueryObject
{
    public class Update
    {
        protected string EntityName { get; set; }
        /// <summary>
        /// Assignment pairs in the order they were added; null until the first Set call.
        /// </summary>
        protected List<Parameter> SetValues { get; set; }
        /// <summary>
        /// When non-null, these conditions are rendered and WhereClause is ignored.
        /// </summary>
        protected List<FilterExpression> Filters {get; set;}
        protected string WhereClause {get; set;}

        public Update(string entityName)
        {
            EntityName = entityName;
        }

        /// <summary>
        /// Appends one assignment and creates the list on first use, so repeated calls accumulate;
        /// a name given twice is written twice.
        /// </summary>
        public Update Set(string parameterName, object parameterValue)
        {
            if (SetValues == null)
            {
                SetValues = new List<Parameter>();
            }

            SetValues.Add(new Parameter { PropertyName = parameterName, PropertyValue = parameterValue });
            return this;
        }

        /// <summary>
        /// Replaces any assignments added earlier with one per mapped property and also appends an
        /// ID filter, so calling it after Set(name, value) discards those pairs while earlier
        /// filters remain.
        /// </summary>
        public Update Set(object entity)
        {
            var eInfo = new EntityInfo(entity);
            var maps = MapLocator.GetMap(entity.GetType());
            SetValues = new List<Parameter>();

            foreach (var map in maps)
            {
                switch (map.MappingType)
                {
                    case MappedProperty.MappingTypes.Simple:
                    {
                        var simpleValue = eInfo.GetValue(map.PropertyName);
                        if ( simpleValue == null )
                        {
                            SetValues.Add(new Parameter{ PropertyName = map.PropertyName, PropertyValue = null });
                        }
                        else
                        {
                            // Enums are written as their Int32 value, so a member whose underlying
                            // value is 2 appears as 2 rather than as its name.
                            if (map.PropertyType.IsEnum)
                            {
                                simpleValue = System.Convert.ToInt32(simpleValue);
                            }
                            SetValues.Add(new Parameter { PropertyName = map.PropertyName, PropertyValue = simpleValue });
                        }
                    }
                        break;

                    case MappedProperty.MappingTypes.Reference:
                    {
                        var referenceValue = eInfo.GetValue(map.PropertyName);

                        if (referenceValue == null)
                        {
                            // A reference becomes a foreign-key column named after the property
                            // plus "ID"; property Owner writes OwnerID as the referenced ID, or
                            // null when unset.
                            SetValues.Add(new Parameter { PropertyName = map.PropertyName + "ID", PropertyValue = null });
                        }
                        else
                        {
                            var refEntity = new EntityInfo(referenceValue);
                            SetValues.Add(new Parameter { PropertyName = map.PropertyName + "ID", PropertyValue = refEntity.ID });
                        }
                    }
                        break;

                    case MappedProperty.MappingTypes.Component:
                    {
                        var component = eInfo.GetValue(map.PropertyName);
                        // A null component adds no columns at all, while null simple or reference
                        // values still write a null assignment.
                        if (component != null)
                        {
                            var componentEntity = new EntityInfo(component);
                            // Component members are flattened by prefixing the component's
                            // property name, so component Address with member Street gives column
                            // AddressStreet.
                            var componentMaps = MapLocator.GetMap(componentEntity.EntityType);

                            foreach (var componentMap in componentMaps)
                            {
                                switch (componentMap.MappingType)
                                {
                                    case MappedProperty.MappingTypes.Simple:
                                    {
                                        var simpleValue = componentEntity.GetValue(componentMap.PropertyName);
                                        if (simpleValue == null)
                                        {
                                            SetValues.Add(new Parameter { PropertyName = map.PropertyName + componentMap.PropertyName, PropertyValue = null });
                                        }
                                        else
                                        {
                                            SetValues.Add(new Parameter { PropertyName = map.PropertyName + componentMap.PropertyName, PropertyValue = simpleValue });
                                        }
                                    }
                                        break;

                                    case MappedProperty.MappingTypes.Reference:
                                    {
                                        var refValue = componentEntity.GetValue(componentMap.PropertyName);
                                        if (refValue == null)
                                        {
                                            SetValues.Add(new Parameter { PropertyName = map.PropertyName + componentMap.PropertyName + "ID", PropertyValue = null });
                                        }
                                        else
                                        {
                                            // The ID is read by reflection from the declared type,
                                            // which therefore needs a public ID property;
                                            // reference City inside component Address gives
                                            // AddressCityID.
                                            var refEntityId = componentMap.PropertyType.GetProperty("ID").GetValue(refValue, null);
                                            SetValues.Add(new Parameter { PropertyName = map.PropertyName + componentMap.PropertyName + "ID", PropertyValue = refEntityId });
                                        }
                                    }
                                        break;
                                }
                            }
                        }
                    }
                        break;
                }
            }
            // Limits the statement to the entity's own row.
            Filter("ID", FilterOptions.Equals, eInfo.ID);
            return this;
        }

        /// <summary>
        /// Appends a condition and keeps call order.
        /// </summary>
        public Update Filter(string propertyName, FilterOptions comparison, object propertyValue)
        {
            if (Filters == null)
            {
                Filters = new List<FilterExpression>();
            }

            var filter = new FilterExpression { PropertyName = propertyName, Comparison = comparison, CompareValue = propertyValue };
            Filters.Add(filter);
            
            return this;
        }

        /// <summary>
        /// Stores a raw condition and replaces any earlier one; it is written only when no Filter
        /// call has been made.
        /// </summary>
        public Update Where(string whereClause)
        {
            WhereClause = whereClause;
            return this;
        }

        /// <summary>
        /// Writes the header line, the first assignment indented, each further assignment prefixed
        /// by a comma, and then WHERE with its conditions.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.AppendLine("UPDATE " + EntityName + " SET");

            if (SetValues != null)
            {
                // If SetValues is null, only the header is written. Pairs Name=Bob and Age=30 give
                // "  Name = Bob" and then " ,Age = 30"; a null value concatenates as empty text,
                // giving "Name = ".
                stringBuilder.AppendLine("  " + SetValues[0].PropertyName + " = " + SetValues[0].PropertyValue);
                if (SetValues.Count > 1)
                {
                    for (int i = 1; i < SetValues.Count; i++)
                    {
                        stringBuilder.AppendLine(" ," + SetValues[i].PropertyName + " = " + SetValues[i].PropertyValue);
                    }
                }
            }

            if (Filters != null)
            {
                stringBuilder.AppendLine("WHERE");
                stringBuilder.Append("      ");
                stringBuilder.AppendLine(Filters[0].ToString());

                if (Filters.Count > 1)
                {
                    for (int i = 1; i < Filters.Count; i++)
                    {
                        // Each later filter is joined by its own Concatenate text, defaulting to
                        // AND when that is null; the first filter's Concatenate is never written.
                        var concat = Filters[i].Concatenate ?? "AND";
                        stringBuilder.Append("  " + concat + " ");
                        stringBuilder.AppendLine(Filters[i].ToString());
                    }
                }
            }
            else if (WhereClause != null)
            {
                stringBuilder.AppendLine("WHERE");
                stringBuilder.AppendLine(WhereClause);
            }

            return stringBuilder.ToString();
        }
    }
}
