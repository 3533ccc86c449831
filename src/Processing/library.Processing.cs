/*
 * Converts between database nulls and C# null: DBNull becomes null, detected by its type name, and
 * null becomes DBNull.Value; other values pass through unchanged.
 */
using System;

namespace Library.Core.Processing
{
    public class library_Processing
    {
        public static object CDBNullToNull(object value)
        {
            if (value == null || "DBNull".Equals(value.GetType().Name))
            {
                return null;
            }
            return value;
        }
        public static object CNullToDBNull(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            return value;
        }
    }
}
