/*
 * Describes one mapped property and derives SQL details from it: a column type, a default length,
 * and the name of the join table for many-to-many links.
 */
using System;
using System.Linq;

namespace Dorm.Maps
{
    public class MappedProperty
    {
        public string PropertyName { get; set; }

        public Type PropertyType { get; set; }

        public MappingTypes MappingType { get; set; }

        public enum MappingTypes
        {
            Simple,
            Reference,
            HasMany,
            HasManyToMany,
            Component,
        }

        public bool Cascade { get; set; }

        public Int32 Length { get; set; }

        /// <summary>
        /// The two names are sorted, so either argument order gives the same table: ("Tag", "Post")
        /// and ("Post", "Tag") both give "PostTag".
        /// </summary>
        public static string GetManyToManyTableName(string oneType, string otherType)
        {
            var sorted = new[] { oneType, otherType }.OrderBy(s => s).ToArray();
            return sorted[0] + sorted[1];
        }

        /// <summary>
        /// Sets Length as a side effect, to 200 for strings and 20 for decimals or doubles, so read
        /// Length after calling this. Unlisted types become int for enums, bigint for types with an
        /// ID property, and varchar of length 200 otherwise.
        /// </summary>
        public string GetDbTypeName()
        {
            switch (PropertyType.Name)
            {
                case "String": Length = 200; return "varchar";
                case "Decimal": Length = 20; return "decimal";
                case "Double": Length = 20; return "decimal";
                case "Boolean": return "bit";
                case "Int16": return "smallint";
                case "Int32": return "int";
                case "Int64": return "bigint";
                case "DateTime": return "smalldatetime";
                case "TimeSpan": return "time";
                default:
                    if (PropertyType.IsEnum)
                    {
                        return "int";
                    }
                    if (PropertyType.GetProperty("ID") != null)
                    {
                        return "bigint";
                    }

                    Length = 200;
                    return "varchar";
            }
        }

        /// <summary>
        /// True when this table's name comes first in the join-table name; for example, Post
        /// against Tag gives PostTag, which is true for Post.
        /// </summary>
        internal bool IsFirstOnManyToMany(string thisTable)
        {
            var otherTable = PropertyType.Name;
            var manyName = GetManyToManyTableName(thisTable, otherTable);
            var startsWithThisTable = manyName.StartsWith(thisTable);

            return startsWithThisTable;
        }

        public override string ToString()
        {
            return  PropertyType + " " + PropertyName + " (" +MappingType +")";
        }
    }
}
