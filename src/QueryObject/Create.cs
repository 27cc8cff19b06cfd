/*
 * Builds the CREATE TABLE script of one entity type from its map. The script starts with an
 * identity ID primary key and adds one column per simple property and one ID column per reference.
 * A component's simple and reference properties are added flattened under the property's name.
 * Each many-to-many relation adds a separate link table, written on one side only, while HasMany
 * properties add nothing to this table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dorm.Maps;

namespace Dorm.QueryObject
{
    public class Create
    {
        protected Type EntityType { get; set; }

        public Create(Type entityType)
        {
            this.EntityType = entityType;
        }

        public override string ToString()
        {
            // ID always comes first, so columns is never empty and GetTable can write columns[0]
            // without a comma.
            var columns = new List<string> { "ID bigint IDENTITY(1,1) PRIMARY KEY" };
            var linkTables = new StringBuilder();

            foreach (var map in MapLocator.GetMap(this.EntityType))
            {
                switch (map.MappingType)
                {
                    case MappedProperty.MappingTypes.Simple:
                        columns.Add(GetColumn(map.PropertyName, map));
                        break;

                    case MappedProperty.MappingTypes.Reference:
                        // A reference stores only the target's ID: Buyer becomes BuyerID bigint.
                        columns.Add(map.PropertyName + "ID bigint");
                        break;

                    case MappedProperty.MappingTypes.Component:
                        // Component properties are flattened under the owner's name, so ShipTo's
                        // Street and City become ShipToStreet and ShipToCity; other mapping kinds
                        // inside a component are skipped.
                        foreach (var componentMap in MapLocator.GetMap(map.PropertyType))
                        {
                            if (componentMap.MappingType == MappedProperty.MappingTypes.Simple)
                                columns.Add(GetColumn(map.PropertyName + componentMap.PropertyName, componentMap));
                            else if (componentMap.MappingType == MappedProperty.MappingTypes.Reference)
                                columns.Add(map.PropertyName + componentMap.PropertyName + "ID bigint");
                        }
                        break;

                    case MappedProperty.MappingTypes.HasManyToMany:
                        // The link table is written only where IsFirstOnManyToMany holds;
                        // Invoice.Tags gives InvoiceTag (InvoiceID, TagID) in Invoice's script.
                        if (map.IsFirstOnManyToMany(this.EntityType.Name))
                        {
                            var tableName = MappedProperty.GetManyToManyTableName(this.EntityType.Name, map.PropertyType.Name);
                            linkTables.Append(GetTable(tableName, new List<string> { this.EntityType.Name + "ID bigint", map.PropertyType.Name + "ID bigint" }));
                        }
                        break;
                }
            }

            // Link tables follow the entity's own table in the script.
            return GetTable(this.EntityType.Name, columns) + linkTables;
        }

        private static string GetColumn(string columnName, MappedProperty map)
        {
            var dbTypeName = map.GetDbTypeName();
            // Only a positive Length adds a size: Number stays int, but Total becomes decimal(20).
            return columnName + " " + dbTypeName + (map.Length > 0 ? "(" + map.Length + ")" : "");
        }

        private static string GetTable(string tableName, List<string> columns)
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.AppendLine("CREATE TABLE " + tableName + " (");
            stringBuilder.AppendLine("  " + columns[0]);
            for (int i = 1; i < columns.Count; i++)
            {
                // Each later column starts its line with " ,", as in " ,Number int".
                stringBuilder.AppendLine(" ," + columns[i]);
            }
            stringBuilder.AppendLine(");");

            return stringBuilder.ToString();
        }
    }
}
