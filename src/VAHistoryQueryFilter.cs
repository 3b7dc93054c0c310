/*
 * Holds search criteria: a From and Till range, name and normalized-name text with * and ?
 * wildcards, attribute terms, channel and tag Guids, a record type and a row limit. PrepareFilter
 * replaces Name and NameNorm with the results of SearchName and SearchNameNorm, splits Attributes
 * into AttributesList, and fills ChannelList and TagList with numeric ids. It then passes every
 * public property on as a query parameter.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;

namespace VMSManagedDatabases {
    /// <summary>
    /// Query conditions to fetch data from DB
    /// </summary>
    public class VAHistoryQueryFilter {
        /// <summary>
        /// How multiple attributes are combined when searching
        /// </summary>
        public enum AttrMode { And, Or };

        /// <summary>
        /// Time interval
        /// </summary>
        public double From { get; set; }
        public double Till { get; set; }

        /// <summary>
        /// Returns shallow copy of this object
        /// </summary>
        /// <returns></returns>
        public VAHistoryQueryFilter Clone() {
            // The copy is shallow: the arrays Tags, Channels, AttributesList, ChannelList and
            // TagList are shared, so changing an element shows in both objects, while assigning a
            // new value to a property does not.
            return (VAHistoryQueryFilter)MemberwiseClone();
        }

        //Search string
        public string Name {
            get;
            set;
        }

        //Normalized search string
        public string NameNorm {
            get;
            set;
        }

        //Mode to use when searching by attributes
        public AttrMode AttributesMode { get; set; } = AttrMode.Or;

        //list of attributes. Not stored in the DB
        public string Attributes { get; set; }
        public string[] AttributesList { get; set; }

        ////list of tags to search
        public Guid[] Tags { get; set; }

        ////list of cameras to search
        public Guid[] Channels { get; set; }

        ////record type to search for
        public VAHistoryRecordType RecordType { get; set; }

        /// <summary>
        /// Defaults to 10000 and, like every property, is passed to the query as the Limit
        /// parameter.
        /// </summary>
        public int Limit { get; set; } = 10000;

        /// <summary>
        /// Expand wildcard form "*abc?" to "%abc_" to emulate unix wildcards for DB.
        /// </summary>
        /// <param name="s">input value</param>
        /// <returns></returns>
        private string ProcessWildcard(string s) {
            // Null or blank input gives null, so an unused name search sends a null parameter.
            if(string.IsNullOrWhiteSpace(s)) {
                return null;
            }

            // Without wildcards the text is wrapped for a contains match, so "abc" becomes
            // "%abc%".
            if(s.IndexOfAny(new char[] { '*', '?' }) < 0) {
                return $"%{s}%";
            }

            // With wildcards no wrapping is added: "ab*" becomes "ab%" and matches only values
            // that start with ab, and "a?c" becomes "a_c".
            return s.Replace('?', '_').Replace('*', '%');
        }

        /// <summary>
        /// True if search by attribures is to be done
        /// </summary>
        [NotMapped]
        public bool HasAttributes => !string.IsNullOrWhiteSpace(Attributes);

        /// <summary>
        /// Make search string
        /// </summary>
        /// <returns></returns>
        public string SearchName() {
            return ProcessWildcard(Name);
        }

        /// <summary>
        /// Make search string
        /// </summary>
        /// <returns></returns>
        public string SearchNameNorm() {
            return ProcessWildcard(NameNorm);
        }

        /// <summary>
        /// Internal parameters; not typically set externally
        /// They are arrays of numeric indexes of matching channels and tags
        /// (populated based on the input guids)
        /// </summary>
        public long[] ChannelList { get; set; }
        public long[] TagList { get; set; }
    }
}
