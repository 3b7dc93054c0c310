/*
 * Holds the naming and size settings used to build SQL, with functions that turn entity mappings,
 * property mappings and parameter indexes into names.
 */
using System;

namespace VMSManagedDatabases.Data
{
    public class DatabaseOptions
    {
        /// <summary>
        /// The default caps parameters at 100 rather than the 2100 of the property initializer. It
        /// keeps the column name function from its initializer.
        /// </summary>
        public static DatabaseOptions GetDefault()
        {
            return new DatabaseOptions
            {
                ParameterNameFunc = x => $"@p{x}",
                TableNameFunc = x => x.TableName,
                MaxParameters = 100,
                MaxRows = 1
            };
        }

        public Func<PropertyMapping, string> ColumnNameFunc { get; set; } = x => x.ColumnName;
        public int MaxParameters { get; set; } = 2100;
        public int MaxRows { get; set; } = 1;
        public Func<int, string> ParameterNameFunc { get; set; } = x => $"@p{x}";
        public Func<EntityMapping, string> TableNameFunc { get; set; } = x => x.TableName;
    }
}
