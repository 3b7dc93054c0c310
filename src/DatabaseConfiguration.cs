/*
 * Holds one system's configuration payload as text, together with its enabled flag.
 */
using System.ComponentModel.DataAnnotations;

namespace VMSManagedDatabases
{
    public class DatabaseConfiguration
    {
        public string ConfigurationData { get; set; }
        public bool IsEnabled { get; set; }
        public string SystemId { get; set; }
    }
}
