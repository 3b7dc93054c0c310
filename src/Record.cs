/*
 * Describes a Records row: the same value, attribute, time and area fields as VAHistoryRecord, but
 * the channel appears only as a numeric ChannelId pointing at a Channels row. Cleanup deletes
 * these rows by Time cutoff or lowest Id. CleanupResources then removes Channels rows that no
 * Record references, and tags whose RecordTags links are gone.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VMSManagedDatabases {
    using Data;
    using static VAHistoryRepository;

    /// <summary>
    /// Analytics record as stored in the Records table
    /// </summary>
    [Table("Records")]
    public class Record {
        /// <summary>
        /// Primary key. Autoincrement. Strictly growing.
        /// </summary>
        [Key]
        public long Id { get; set; }

        /// <summary>
        /// Original value
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Normalized value
        /// </summary>
        public string NormValue { get; set; }

        /// <summary>
        /// String of space-separated attributes
        /// </summary>
        public string Attributes { get; set; }

        /// <summary>
        /// Time represented as an OLE Automation date: whole part is days passed since 30 December 1899.
        /// Fractional part is processed as time of day.
        /// </summary>
        public double Time { get; set; }

        /// <summary>
        /// These are coordinates related to frame which provided the data. By default 0..1.
        /// </summary>
        public float X { get; set; }
        public float Y { get; set; }
        /// <summary>
        /// Width of reported area
        /// </summary>
        public float W { get; set; }

        /// <summary>
        /// Height of reported area
        /// </summary>
        public float H { get; set; }



        /// <summary>
        /// Numeric id of the channel in the Channels table
        /// </summary>
        public long ChannelId { get; set; }

    }
}
