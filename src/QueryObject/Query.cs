/*
 * Builds SQL SELECT text for entity type T from its mapping, taken from MapLocator.GetMap<T> when
 * the query is constructed. Fluent calls only record state: the head (normal, TOP, COUNT or MAX),
 * filters, a raw where clause, orderings and collection properties to load later. ToString reads
 * all of that state and renders, in order, the head, the column list, FROM, one LEFT join per
 * reference, the filters, the raw clause and ORDER BY. Columns get aliases of the form
 * Entity_Property, and references get join aliases named after the property. Filters on collection
 * properties become subqueries instead of plain conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Linq.Expressions;
using Dorm.Maps;

namespace Dorm.QueryObject
{
    public class Query<T>
    {
        /// <summary>
        /// Only one head applies: Top, Count and Max each overwrite it, so the last of those calls
        /// wins.
        /// </summary>
        protected Prefix Prefix { get; set; }
        /// <summary>
        /// Read only when Prefix is Top.
        /// </summary>
        protected int Quantity { get; set; }
        protected string MaxField { get; set; }
        protected string EntityName { get { return typeof(T).Name; } }
        /// <summary>
        /// Set from outside this class; while it is null, no filter conditions are rendered.
        /// </summary>
        public List<FilterExpression> Filters { get; set; }
        /// <summary>
        /// Raw SQL appended as is; each Where or GetID call replaces the earlier value.
        /// </summary>
        protected string WhereClause { get; set; }
        protected List<OrderByExpression> Orders { get; set; }
        /// <summary>
        /// Rendered only when no Order call has filled Orders.
        /// </summary>
        protected string OrderByClause { get; set; }
        /// <summary>
        /// Filled by the constructor with one entry per Reference property; each entry adds columns
        /// in AddFields and a JOIN in AddJoins.
        /// </summary>
        public List<JoinExpression> PropertiesToJoin { get; set; }
        /// <summary>
        /// Names of collection properties that the caller loads after the main query runs; null
        /// means nothing extra is loaded.
        /// </summary>
        public List<string> PropertiesToLoad { get; set; }
        public List<MappedProperty> EntityProperties { get; set; }

        public Query()
        {
            Prefix = Prefix.Normal;
            EntityProperties = MapLocator.GetMap<T>();
            PropertiesToJoin = CreateJoinExpressions(
                EntityProperties.Where(p => p.MappingType == MappedProperty.MappingTypes.Reference));
        }

        private List<JoinExpression> CreateJoinExpressions(IEnumerable<MappedProperty> joinProperties)
        {
            // Every Reference property becomes a LEFT join whose alias is the property name.
            return joinProperties.Select(joinProperty => new JoinExpression
            {
                ForeignEntityType = joinProperty.PropertyType,
                PropertyName = joinProperty.PropertyName,
                JoinType = JoinType.LEFT
            }).ToList();

        }

        public Query<T> Top(int quantity)
        {
            Prefix = Prefix.Top;
            Quantity = quantity;
            return this;
        }

        public Query<T> Count()
        {
            Prefix = Prefix.Count;
            return this;
        }

        /// <summary>
        /// The field name from LambdaParser goes into MAX() exactly as returned, with no entity
        /// prefix added.
        /// </summary>
        public Query<T> Max(Expression<Func<T, object>> property)
        {
            Prefix = Prefix.Max;
            MaxField = Helpers.LambdaParser.GetFieldName<T>(property);
            return this;
        }

        public Query<T> Load(Expression<Func<T, object>> propertyToLoad)
        {
            var fieldName = Helpers.LambdaParser.GetFieldName<T>(propertyToLoad);

            // Duplicate names are skipped, so each property is loaded once however many times Load
            // is called.
            if (PropertiesToLoad == null) PropertiesToLoad = new List<string>();

            if (!PropertiesToLoad.Contains(fieldName))
                PropertiesToLoad.Add(fieldName);
            return this;
        }

        public Query<T> LoadAll()
        {
            // Replaces anything added by Load with the names of every HasMany and HasManyToMany
            // property.
            PropertiesToLoad = new List<string>();
            foreach (var mappedProperty in EntityProperties.Where(
                mappedProperty => mappedProperty.MappingType == MappedProperty.MappingTypes.HasMany
                || mappedProperty.MappingType == MappedProperty.MappingTypes.HasManyToMany))
            {
                PropertiesToLoad.Add(mappedProperty.PropertyName);
            }

            return this;
        }


        public FilterBuilder<T> Filter(Expression<Func<T, object>> property)
        {

            return Filter(Helpers.LambdaParser.GetFieldName<T>(property));
        }

        public FilterBuilder<T> Filter(string propertyName)
        {
            // Turns a property path into the column text that filters compare against. A leading
            // "EntityName." is stripped first, so for Invoice the path "Invoice.Total" becomes
            // "Total".
            if (propertyName.Contains(".") && propertyName.StartsWith(EntityName + "."))
                propertyName = propertyName.Substring(propertyName.IndexOf(".") + 1);

            if (propertyName.Contains("."))
            {
                var prefix = propertyName.Substring(0, propertyName.IndexOf("."));
                var mappedProperty = EntityProperties.Find(m => m.PropertyName == prefix);
                // Component columns are stored flat in the entity's table, so "Address.City"
                // becomes "AddressCity"; a path through a Reference is left as is because its
                // first segment is already the join alias.
                if (mappedProperty.MappingType == MappedProperty.MappingTypes.Component)
                    propertyName = propertyName.Replace(".", "");
                else if (mappedProperty.MappingType != MappedProperty.MappingTypes.Reference)
                    propertyName = typeof(T).Name + "." + propertyName;
            }
            else
            {
                if (propertyName != "ID")
                {
                    // A bare Reference property is compared through its foreign key column:
                    // "Customer" becomes "CustomerID" and then "Invoice.CustomerID".
                    var mappedProperty = EntityProperties.Find(m => m.PropertyName == propertyName);
                    if (mappedProperty.MappingType == MappedProperty.MappingTypes.Reference)
                        propertyName = propertyName + "ID";
                }

                // A bare collection property such as "Lines" becomes "Invoice.Lines", which is the
                // exact form AddFilters treats as a child filter.
                if (!propertyName.StartsWith(EntityName + "."))
                    propertyName = typeof(T).Name + "." + propertyName;
            }

            return new FilterBuilder<T>(this, propertyName);
        }

        public Query<T> GetID(long id)
        {
            // For id 5 and entity Invoice this sets "Invoice.ID = 5", replacing any earlier raw
            // clause.
            return Where(typeof(T).Name + ".ID = " + id);
        }

        public Query<T> Where(string whereClause)
        {
            WhereClause = whereClause;
            return this;
        }

        public Query<T> Order(Expression<Func<T, object>> propertyToOrder)
        {
            return Order(propertyToOrder, true);
        }

        public Query<T> Order(Expression<Func<T, object>> propertyToOrder, bool ascending)
        {
            var property = Helpers.LambdaParser.GetFieldName<T>(propertyToOrder);
            return Order(property, ascending);
        }

        public Query<T> Order(string propertyName, bool ascending)
        {
            // Orderings add up in call order, each with its own direction.
            if (Orders == null) Orders = new List<OrderByExpression>();
            Orders.Add(new OrderByExpression
            {
                PropertyName = propertyName,
                Ascending = ascending
            });
            return this;
        }

        public Query<T> OrderBy(string orderByClause)
        {
            // A clause with no dot gets the entity prefix, so "Date DESC" becomes "Invoice.Date
            // DESC"; a clause containing any dot is kept as written.
            if (!orderByClause.Contains("."))
                orderByClause = typeof(T).Name + "." + orderByClause;
            OrderByClause = orderByClause;
            return this;
        }

        public override string ToString()
        {
            var query = new StringBuilder();
            query.AppendLine("SELECT ");
            if (Prefix == Prefix.Count)
                query.AppendLine("COUNT (*) ");
            else if (Prefix == Prefix.Top)
                query.AppendLine("TOP (" + Quantity + ") ");
            else if (Prefix == Prefix.Max)
                query.AppendLine("MAX (" + MaxField + ") ");

            // COUNT and MAX heads produce no column list, and further down no ORDER BY, but joins
            // and filters are still rendered.
            if (Prefix != Prefix.Count && Prefix != Prefix.Max)
                AddFields(query);
            AddFrom(query);
            AddJoins(query);
            if (Filters != null) AddFilters(query);
            if (WhereClause != null) AddWhere(query);
            if (Prefix != Prefix.Count && Prefix != Prefix.Max)
            {

                // Orders take priority over OrderByClause when both are set.
                if (Orders != null)
                    AddOrders(query);
                else if (OrderByClause != null)
                    AddOrderByClause(query);
            }

            return query.ToString();
        }


        private void AddFields(StringBuilder query)
        {
            // The ID column comes first and has no leading comma; every later column line starts
            // with ", ".
            query.AppendLine("  " + EntityName + ".ID " + EntityName + "_ID");

            foreach (var property in EntityProperties.Where(
                p => p.MappingType == MappedProperty.MappingTypes.Simple))
            {
                // Simple properties render as "Invoice.Total Invoice_Total".
                query.AppendLine(", " + EntityName + "." + property.PropertyName + " " +
                                 EntityName + "_" + property.PropertyName);
            }

            foreach (var component in EntityProperties.Where(
                p => p.MappingType == MappedProperty.MappingTypes.Component))
            {
                // Component columns live in the entity's table under concatenated names:
                // Address.City is read from "Invoice.AddressCity" and aliased
                // "Invoice_Address_City".
                var simpleComponentProperties = MapLocator.GetMap(component.PropertyType);
                foreach (var simpleComponentProperty in simpleComponentProperties.Where(
                    c => c.MappingType == MappedProperty.MappingTypes.Simple))
                {
                    query.Append(", ");
                    query.Append(EntityName + ".");
                    query.Append(component.PropertyName);
                    query.Append(simpleComponentProperty.PropertyName);
                    query.Append(" " + EntityName + "_");
                    query.Append(component.PropertyName + "_");
                    query.AppendLine(simpleComponentProperty.PropertyName);
                }


                // References inside a component are joined under the alias Component_Property, for
                // example Address_Country, matching the aliases AddJoins produces; their columns
                // are aliased Address_Country_ID, Address_Country_Name and so on.
                var relationshipComponentProperties = CreateJoinExpressions(
                    simpleComponentProperties.Where(
                    p => p.MappingType == MappedProperty.MappingTypes.Reference));
                foreach (var relationship in relationshipComponentProperties)
                {
                    var relatedComponentProperties = MapLocator.GetMap(relationship.ForeignEntityType);
                    query.AppendLine(", " + component.PropertyName + "_" + relationship.PropertyName + ".ID " +
                        component.PropertyName + "_" + relationship.PropertyName + "_ID");
                    foreach (var relatedComponentProperty in relatedComponentProperties)
                    {
                        if (relatedComponentProperty.MappingType == MappedProperty.MappingTypes.Simple)
                        {
                            query.Append(", ");
                            query.Append(
                                component.PropertyName + "_" + relationship.PropertyName + "." + relatedComponentProperty.PropertyName + " ");
                            query.AppendLine(
                                component.PropertyName + "_" + relationship.PropertyName + "_" + relatedComponentProperty.PropertyName);
                        }
                    }
                }

            }

            // For each top-level reference, its ID and simple columns are read through the join
            // alias, for example "Customer.Name Customer_Name"; references of the referenced
            // entity are not followed.
            foreach (var joinExpression in PropertiesToJoin)
            {
                var joinProperties = MapLocator.GetMap(joinExpression.ForeignEntityType);
                query.AppendLine(", " + joinExpression.PropertyName + ".ID " + joinExpression.PropertyName + "_ID");
                foreach (var property in joinProperties)
                {
                    if (property.MappingType == MappedProperty.MappingTypes.Simple)
                    {
                        query.AppendLine(", " + joinExpression.PropertyName + "." + property.PropertyName + " " +
                                    joinExpression.PropertyName + "_" + property.PropertyName);
                    }
                }
            }
        }

        private void AddFrom(StringBuilder query)
        {
            query.Append("FROM " + EntityName);
            query.AppendLine();
        }

        private void AddJoins(StringBuilder query)
        {
            if (PropertiesToJoin != null)
            {
                foreach (var joinExpression in PropertiesToJoin)
                {
                    // The table is the referenced type's name and the alias is the property name,
                    // for example "LEFT JOIN Customer Customer ON Invoice.CustomerID =
                    // Customer.ID", so two references to one type get separate aliases.
                    query.Append(joinExpression.JoinType + " JOIN " + joinExpression.ForeignEntityType.Name + " " +
                                 joinExpression.PropertyName);
                    query.AppendLine();
                    query.AppendLine("ON " + EntityName + "." + joinExpression.ForeignKeyName + " = " +
                                 joinExpression.PropertyName + "." + joinExpression.ParentKeyName);

                }
            }

            foreach (var component in EntityProperties.Where(
                p => p.MappingType == MappedProperty.MappingTypes.Component))
            {
                var simpleComponentProperties = MapLocator.GetMap(component.PropertyType);
                var relationshipPropertiesToJoin = CreateJoinExpressions(
                    simpleComponentProperties.Where(
                    p => p.MappingType == MappedProperty.MappingTypes.Reference));
                foreach (var joinExpression in relationshipPropertiesToJoin)
                {
                    query.Append(joinExpression.JoinType + " JOIN " + joinExpression.ForeignEntityType.Name + " " +
                                 component.PropertyName + "_" + joinExpression.PropertyName);
                    query.AppendLine();
                    // The foreign key of a reference inside a component is a flattened column on
                    // the entity's table, for example "Invoice.AddressCountryID =
                    // Address_Country.ID".
                    query.AppendLine("ON " + EntityName + "." + component.PropertyName +
                                     joinExpression.ForeignKeyName + " = " +
                                 component.PropertyName + "_" + joinExpression.PropertyName +
                                     "." + joinExpression.ParentKeyName);

                }
            }
        }

        private void AddFilters(StringBuilder query)
        {
            query.AppendLine("WHERE");
            query.Append("      ");

            // Filters are split in two: a child filter is one whose name is exactly "EntityName.P"
            // for a HasMany or HasManyToMany property P, and every other filter is direct.
            var directProperties = EntityProperties.Where(property =>
                property.MappingType != MappedProperty.MappingTypes.HasMany &&
                property.MappingType != MappedProperty.MappingTypes.HasManyToMany);
            // EntityProperties.Except(directProperties) leaves just the collection properties.
            var directFilters = Filters.Where(filter => !EntityProperties.Except(directProperties).Any(
                p => filter.PropertyName == EntityName + "." + p.PropertyName)).ToList();
            var childrenFilters = Filters.Except(directFilters).ToList();

            // Direct filters are written before child filters, so the connector logic in
            // AddChildFilters depends on this order.
            AddDirectFilters(query, directFilters);
            AddChildFilters(query, directFilters, childrenFilters);
        }

        private void AddChildFilters(StringBuilder query,
            List<FilterExpression> directFilters,
            List<FilterExpression> childrenFilters)
        {
            var i = 0;
            foreach (var childFilter in childrenFilters)
            {
                // A connector is written only when some condition already comes before this one;
                // the filter's own Concatenate is used, or AND when it is null.
                if (directFilters.Count > 0 || i > 0)
                {
                    var concatenate = childFilter.Concatenate ?? "AND";
                    query.Append("  " + concatenate + " ");
                }

                var mappedProperty = EntityProperties.FirstOrDefault(
                    p => childFilter.PropertyName == EntityName + "." + p.PropertyName);
                // The mapped property's PropertyType serves as the child entity type here: its map
                // is looked up and its Name is used as the table name.
                var mappedProperties = MapLocator.GetMap(mappedProperty.PropertyType);

                if (mappedProperty.MappingType == MappedProperty.MappingTypes.HasMany)
                {
                    // The child's foreign key column is its first property typed as T, plus "ID",
                    // for example Line.Invoice giving InvoiceID.
                    var inverseProperty =
                        mappedProperties.FirstOrDefault(x => x.PropertyType == typeof(T));

                    switch (childFilter.Comparison)
                    {
                        case FilterOptions.In:
                            // Example: "Invoice.ID IN (SELECT InvoiceID FROM Line WHERE ID IN
                            // (3,4))", with CompareValue inserted inside the parentheses
                            // unchanged.
                            query.AppendLine(EntityName + ".ID IN ");
                            query.AppendLine("(SELECT " + inverseProperty.PropertyName + "ID FROM ");
                            query.AppendLine(mappedProperty.PropertyType.Name + " WHERE ID IN (" + childFilter.CompareValue +
                                             "))");
                            break;
                        case FilterOptions.NotIn:
                            query.AppendLine(EntityName + ".ID NOT IN ");
                            query.AppendLine("(SELECT " + inverseProperty.PropertyName + "ID FROM ");
                            query.AppendLine(mappedProperty.PropertyType.Name + " WHERE ID IN (" + childFilter.CompareValue +
                                             "))");
                            break;
                        case FilterOptions.IsNull:
                            // IsNull means the entity has no children, tested by counting matching
                            // child rows; IsNotNull below tests for a count above zero.
                            query.AppendLine("(SELECT COUNT(0) FROM " + mappedProperty.PropertyType.Name);
                            query.AppendLine(" WHERE " + inverseProperty.PropertyName + "ID = " + EntityName +
                                             ".ID) = 0");
                            break;
                        case FilterOptions.IsNotNull:
                            query.AppendLine("(SELECT COUNT(0) FROM " + mappedProperty.PropertyType.Name);
                            query.AppendLine(" WHERE " + inverseProperty.PropertyName + "ID = " + EntityName +
                                             ".ID) > 0");
                            break;
                        default:
                            throw (new NotSupportedException(childFilter.Comparison.ToString()));
                    }

                }

                if (mappedProperty.MappingType == MappedProperty.MappingTypes.HasManyToMany)
                {
                    // Many-to-many pairs go through a link table whose name comes from
                    // GetManyToManyTableName; its columns are each type's name plus "ID", for
                    // example InvoiceID and TagID.
                    var tableName = MappedProperty.GetManyToManyTableName(typeof(T).Name,
                        mappedProperty.PropertyType.Name);

                    switch (childFilter.Comparison)
                    {
                        case FilterOptions.In:
                            query.AppendLine(EntityName + ".ID IN ");
                            query.AppendLine("(SELECT " + EntityName + "ID FROM ");
                            query.AppendLine(tableName + " WHERE " + mappedProperty.PropertyType.Name + "ID IN (" +
                                             childFilter.CompareValue +
                                             "))");
                            break;
                        case FilterOptions.NotIn:
                            query.AppendLine(EntityName + ".ID NOT IN ");
                            query.AppendLine("(SELECT " + EntityName + "ID FROM ");
                            query.AppendLine(tableName + " WHERE " + mappedProperty.PropertyType.Name + "ID IN (" +
                                             childFilter.CompareValue +
                                             "))");
                            break;
                        case FilterOptions.IsNull:
                            query.AppendLine("(SELECT COUNT(0) FROM " + tableName);
                            query.AppendLine(" WHERE " + EntityName + "ID = " + EntityName +
                                             ".ID) = 0");
                            break;
                        case FilterOptions.IsNotNull:
                            query.AppendLine("(SELECT COUNT(0) FROM " + tableName);
                            query.AppendLine(" WHERE " + EntityName + "ID = " + EntityName +
                                             ".ID) > 0");
                            break;
                        default:
                            throw (new NotSupportedException(childFilter.Comparison.ToString()));
                    }
                }
                // Counts child filters already written, so every child filter after the first also
                // gets a connector.
                i++;
            }
        }

        private void AddDirectFilters(StringBuilder query, List<FilterExpression> directFilters)
        {
            // The first direct filter is written with no connector; each later one is prefixed by
            // its Concatenate, or by AND when that is null.
            if (directFilters.Count > 0)
                query.AppendLine(directFilters[0].ToString());

            if (directFilters.Count > 1)
            {
                for (var i = 1; i < directFilters.Count; i++)
                {
                    var concatenate = directFilters[i].Concatenate ?? "AND";
                    query.Append("  " + concatenate + " ");
                    query.AppendLine(directFilters[i].ToString());
                }
            }
        }

        private void AddWhere(StringBuilder query)
        {
            // When filters were rendered the raw clause is joined with AND; otherwise the raw
            // clause opens the WHERE itself.
            if (Filters == null)
                query.AppendLine("WHERE ");
            else
                query.AppendLine("AND");

            query.AppendLine(WhereClause);
        }

        private void AddOrderByClause(StringBuilder query)
        {
            query.AppendLine("ORDER BY");
            query.AppendLine(OrderByClause);
        }

        private void AddOrders(StringBuilder query)
        {
            query.AppendLine("ORDER BY");
            query.Append("      ");
            // Any ordering whose text has no dot gets the entity prefix; entries after the first
            // are separated by leading commas.
            if (!Orders[0].ToString().Contains("."))
                query.Append(EntityName + ".");
            query.AppendLine(Orders[0].ToString());
            if (Orders.Count > 1)
            {
                for (var i = 1; i < Orders.Count; i++)
                {
                    query.Append("     ,");
                    if (!Orders[i].ToString().Contains("."))
                        query.Append(EntityName + ".");
                    query.AppendLine(Orders[i].ToString());
                }
            }
        }
    }
}
