/*
 * Maps a tag Guid to the numeric Id stored in RecordTags. PrepareFilter turns filter tag Guids
 * into these Ids through a Guid-keyed cache, and cleanup deletes tags that no RecordTags row
 * references.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VMSManagedDatabases {
    /// <summary>
    /// define associations between tag and color with unique ids and number ids
    /// </summary>
    [Table("Tags")]
    public class Tag {
        /// <summary>
        /// Unique auto-increment number
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        //unique tag
        public Guid TagUid { get; set; }

        //tag name (title)
        public string TagTitle { get; set; }

        public int Color { get; set; }
    }
}
