using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace VMSManagedDatabases {
    /// <summary>
    /// Channel properties, also associates numerical id with a predefined channel uid.
    /// </summary>
    [Table("Channels")]
    public class Channel {
        /// <summary>
        /// Primary key. Autoincrement. Strictly growing.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        //human-readable channel name
        public string ChannelTitle { get; set; }

        //unique channel id
        public Guid ChannelUid { get; set; }

        //identify whether result is from clip or object. The distinction is used when searching for records (we don't want to mix clips with objects even when they use same channels)
        public int RecordType { get; set; }
    }

}
