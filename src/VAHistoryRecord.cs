/*
 * Carries one analytics result in caller-facing form: the channel is named by Guid and title, and
 * the tags are listed as VAHistoryAsset objects rather than numeric ids. Prepare truncates its
 * text fields to the DataSizes limits and hands the call on to every asset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace VMSManagedDatabases {
    using Data;
    using static VAHistoryRepository;

    /// <summary>
    /// Analytics record
    /// </summary>
    [Table("VAHistoryRecords")]
    public class VAHistoryRecord {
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
        /// Measurements-specific data. 
        /// It might be unknown at this point (frame bus notifications), in this case 'recordType' is vaHistoryRecordType_Any.
        /// </summary>

        //unique channel id
        public Guid ChannelUid { get; set; }

        //human-readable channel name
        public string ChannelTitle { get; set; }

        //identify whether result is from clip or object. The distinction is used when searching for records (we don't want to mix clips with objects even when they use same channels)
        public int RecordType { get; set; }

        /// <summary>
        /// Value, NormValue and ChannelTitle go through Truncate with limit 256 and Attributes with
        /// limit 4000; null fields stay null.
        /// </summary>
        public void Prepare() {
            Value = Value?.Truncate(DataSizes.PrimaryKeyStringLen);
            NormValue = NormValue?.Truncate(DataSizes.PrimaryKeyStringLen);
            Attributes = Attributes?.Truncate(DataSizes.AttributesTextLen);
            ChannelTitle = ChannelTitle?.Truncate(DataSizes.PrimaryKeyStringLen);
            // Assets must not be null here. It starts as an empty list, but setting it to null
            // makes this loop throw.
            foreach (VAHistoryAsset asset in Assets) {
                asset.Prepare();
            }
        }

        public override string ToString() {
            // Assets?.Count prints an empty count instead of throwing when Assets is null.
            return $"Id({Id}), Value({Value}), {Assets?.Count} Tags";
        }

        //list of all tags used in this analytics record.
        [NotMapped]
        public List<VAHistoryAsset> Assets { get; set; } = new List<VAHistoryAsset>();

    }
}
