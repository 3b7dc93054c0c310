using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace VMSManagedDatabases.Data {
    /// <summary>
    /// This represent the content of 'DbDetails' table
    /// </summary>
    [Table("DBDETAILS")]
    public class DbDetails {
        /// <summary>
        /// Type of db file
        /// </summary>
        public string DbId { get; set; }

        /// <summary>
        /// Db version
        /// </summary>
        public int DbVersion { get; set; }
    }
}
