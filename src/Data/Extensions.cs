using System;
using System.Data;

namespace VMSManagedDatabases.Data
{
    public static class Extensions
    {
        /// <summary>
        /// Cuts the text to at most maxLength characters
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// Column type of a property type
        /// </summary>
        public static DbType GetDbType(this Type type)
        {
            if (type == typeof(string)) return DbType.String;
            if (type == typeof(int)) return DbType.Int32;
            if (type == typeof(long)) return DbType.Int64;
            if (type == typeof(double)) return DbType.Double;
            if (type == typeof(float)) return DbType.Single;
            if (type == typeof(Guid)) return DbType.Guid;

            return DbType.Object;
        }
    }
}
