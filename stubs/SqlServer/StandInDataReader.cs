// Stands in for SQL Server's data reader: passes SQLite's rows on, each value in the CLR type that
// SQL Server returns for the column's declared type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace SqlServerStandIn
{
    internal class StandInDataReader : DbDataReader
    {
        /// <summary>
        /// Columns whose declared type is not in this table, such as datetime, nvarchar or float,
        /// come back in whatever type SQLite stored. SqlDataReader, unlike this stub, gives the
        /// matching CLR type for every SQL Server column type.
        /// </summary>
        private static readonly Dictionary<string, Type> SqlServerTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "int", typeof(int) },
            { "bigint", typeof(long) },
            { "bit", typeof(bool) },
            { "smallint", typeof(short) },
            { "smalldatetime", typeof(DateTime) },
            { "time", typeof(TimeSpan) },
            { "decimal", typeof(decimal) },
            { "varchar", typeof(string) },
        };

        private readonly DbDataReader reader;

        public StandInDataReader(DbDataReader reader)
        {
            this.reader = reader;
        }

        private Type GetSqlServerType(int ordinal)
        {
            Type type;
            SqlServerTypes.TryGetValue(this.reader.GetDataTypeName(ordinal).Split('(')[0].Trim(), out type);
            return type;
        }

        public override object GetValue(int ordinal)
        {
            var value = this.reader.GetValue(ordinal);
            var type = GetSqlServerType(ordinal);
            if (type == typeof(TimeSpan) && value is string) return TimeSpan.Parse((string)value, CultureInfo.InvariantCulture);
            return value == DBNull.Value || type == null ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public override Type GetFieldType(int ordinal) { return GetSqlServerType(ordinal) ?? this.reader.GetFieldType(ordinal); }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

        public override int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }

        public override DataTable GetSchemaTable() { return this.reader.GetSchemaTable(); }
        public override void Close() { this.reader.Close(); }
        public override int Depth { get { return this.reader.Depth; } }
        public override int FieldCount { get { return this.reader.FieldCount; } }
        public override bool HasRows { get { return this.reader.HasRows; } }
        public override bool IsClosed { get { return this.reader.IsClosed; } }
        public override int RecordsAffected { get { return this.reader.RecordsAffected; } }
        public override bool Read() { return this.reader.Read(); }
        public override bool NextResult() { return this.reader.NextResult(); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        public override string GetName(int ordinal) { return this.reader.GetName(ordinal); }
        public override int GetOrdinal(string name) { return this.reader.GetOrdinal(name); }
        public override string GetDataTypeName(int ordinal) { return this.reader.GetDataTypeName(ordinal); }
        public override bool IsDBNull(int ordinal) { return this.reader.IsDBNull(ordinal); }
        public override bool GetBoolean(int ordinal) { return this.reader.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return this.reader.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return this.reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return this.reader.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return this.reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override DateTime GetDateTime(int ordinal) { return this.reader.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return this.reader.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return this.reader.GetDouble(ordinal); }
        public override float GetFloat(int ordinal) { return this.reader.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return this.reader.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return this.reader.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return this.reader.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return this.reader.GetInt64(ordinal); }
        public override string GetString(int ordinal) { return this.reader.GetString(ordinal); }
    }
}
