/*
 * Renders values as SQL literal text; PropertyValue stores the raw value but reads back its
 * literal through GetDbValue.
 */
using System;
using System.Globalization;

namespace Dorm.QueryObject
{
    public class Parameter
    {
        private object propertyValue;

        public string PropertyName { get; set; }

        /// <summary>
        ///     Reads back as the SQL literal of the value set
        /// </summary>
        public object PropertyValue
        {
            get { return GetDbValue(this.propertyValue); }
            set { this.propertyValue = value; }
        }

        public static string GetDbValue(object value)
        {
            if (value == null || value == DBNull.Value) return "NULL";
            // Quotes are doubled, so O'Neil becomes 'O''Neil'.
            if (value is string) return "'" + ((string)value).Replace("'", "''") + "'";
            // Written to the second; fractions of a second are dropped.
            if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "'";
            if (value is TimeSpan) return "'" + ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture) + "'";
            if (value is bool) return (bool)value ? "1" : "0";
            // Enums go in as their number, as Status does into its int column.
            if (value is Enum) return ((Enum)value).ToString("D");
            // InvariantCulture keeps 120.5m as 120.5 under any locale.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
