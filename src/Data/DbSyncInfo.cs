/*
 * Row of the DBSYNCINFO table, holding a reference id, a system id string and a time value.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VMSManagedDatabases.Data
{
    [Table("DBSYNCINFO")]
    public class DbSyncInfo
    {
        public long RefId { get; set; }
        public string SystemId { get; set; }
        public double Time { get; set; }
    }
}
