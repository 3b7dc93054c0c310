/*
 * Describes how an entity type maps to a table: the schema, the table name, the primary key names
 * and a dictionary of property mappings.
 */
using System;
using System.Collections.Generic;

namespace VMSManagedDatabases.Data
{
    public class EntityMapping
    {
        public Type EntityType { get; set; }
        /// <summary>
        /// Looks the name up in PropertyMappings, so an unknown name raises the dictionary's
        /// KeyNotFoundException.
        /// </summary>
        public PropertyMapping this[string propertyName] {
            get
            {
                return PropertyMappings[propertyName];
            }
        }
        public IList<string> PrimaryKeys { get; set; }
        public IDictionary<string, PropertyMapping> PropertyMappings { get; set; }
        public string Schema { get; set; }
        public string TableName { get; set; }
    }
}
