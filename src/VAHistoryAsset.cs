/*
 * Links one analytics record to one tag by record id, tag text and color; Uid is carried but not
 * stored. Prepare truncates the tag, and VAHistoryRecord.Prepare calls it for every asset.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace VMSManagedDatabases {
    using Data;
    using static VAHistoryRepository;

    /// <summary>
    /// Reference to analytics tags (there are multiple tags for one search result). 
    /// </summary>

    [Table("VAHistoryAssets")]
    public class VAHistoryAsset {
        public long VAHistoryRecord_Id { get; set; }

        //tag must be stored as indexed by caller for tags not present in VA tags
        public string Tag { get; set; }

        //tag may be stored as color of a tag from VA tags and not indexed
        public int Color { get; set; }

        //this is not stored
        public Guid Uid { get; set; }

        public void Prepare() {
            // The tag goes through Truncate with the 256 limit; a null tag stays null because of
            // the ?. operator.
            Tag = Tag?.Truncate(DataSizes.PrimaryKeyStringLen);
        }

        public override string ToString() {
            return $"Ref_Id({VAHistoryRecord_Id}), Value({Tag}), Color({Color})";
        }
    }

}
