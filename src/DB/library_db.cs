using System;
using System.Data.OleDb;

namespace Library.Core.DB
{
    /// <summary>
    /// Connection settings that library_Trans reads when it is constructed: the connection string
    /// and the platform, "acc" (Access through OleDb) or "sql" (SQL Server through SqlClient).
    /// </summary>
    public class library_db
    {
        public static string _connString;
        public static string db_platform;

        /// <summary>
        /// The OleDb type that a value's string form stands for: a whole number, another number,
        /// a date, true or false, else text.
        /// </summary>
        public static OleDbType Get_DB_Type(string value)
        {
            int i;
            double d;
            DateTime t;
            bool b;
            if (int.TryParse(value, out i))
                return OleDbType.Integer;
            if (double.TryParse(value, out d))
                return OleDbType.Double;
            if (DateTime.TryParse(value, out t))
                return OleDbType.Date;
            if (bool.TryParse(value, out b))
                return OleDbType.Boolean;
            return OleDbType.VarWChar;
        }
    }
}
