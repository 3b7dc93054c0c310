using System.Text.Json;

namespace VMSManagedDatabases.Serialization
{
    /// <summary>
    /// Settings read from <see cref="DatabaseConfiguration.ConfigurationData"/>
    /// </summary>
    public class DatabaseSettings
    {
        public string ConnectionString { get; set; }

        /// <summary>
        /// Records older than this many days are cleaned up; 0 = off
        /// </summary>
        public int MaxDaysToKeep { get; set; }

        /// <summary>
        /// At most this many records are kept; 0 = off
        /// </summary>
        public long MaxRecordsToKeep { get; set; }

        public static DatabaseSettings FromJson(string json)
        {
            return JsonSerializer.Deserialize<DatabaseSettings>(json);
        }
    }
}
