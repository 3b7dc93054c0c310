/*
 * Record-to-tag link row; tags with no row here are deleted.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VMSManagedDatabases {
    [Table("RecordTags")]
    public class RecordTag {
        public long RecordId { get; set; }

        public long TagId { get; set; }
    }
}
