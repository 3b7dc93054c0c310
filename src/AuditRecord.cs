/*
 * Defines the shapes of audit log entries, the criteria for filtering and ordering queries over
 * them, and a sync position made of a reference id and a time. The Order enum declared here is
 * also what the repository's ordering logic compares against.
 */
using System.Collections.Generic;
using System.Data.Common;
using VMSManagedDatabases.Data;

namespace VMSManagedDatabases
{
    public class AuditRecord
    {
        public int Class { get; set; }
        public int ConnectionId { get; set; }
        public int ConnectionType { get; set; }
        public double Date1 { get; set; }
        public double Date2 { get; set; }
        public double Date3 { get; set; }
        public int Event { get; set; }
        public long Id { get; set; }
        public int Number1 { get; set; }
        public int Number2 { get; set; }
        public int Number3 { get; set; }
        public string RemoteAddress { get; set; }
        public int ResourceId1 { get; set; }
        public int ResourceId2 { get; set; }
        public string ResourceTitle1 { get; set; }
        public string ResourceTitle2 { get; set; }
        public int Result { get; set; }
        public int ServerId { get; set; }
        public int Severity { get; set; }
        public int Subclass { get; set; }
        public string Text1 { get; set; }
        public string Text2 { get; set; }
        public string Text3 { get; set; }
        public double Time { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
    }


    public class AuditRecordFilter
    {
        /// <summary>
        /// Sort directions for audit queries. When the repository builds ORDER BY, it looks only at
        /// the first entry of an Orders list, and only TimeDesc makes the sort descending.
        /// </summary>
        public enum Order
        {
            TimeAsc = 1,
            TimeDesc = 2
        }

        /// <summary>
        /// Every list starts empty rather than null, so callers can Add criteria straight away.
        /// Since and Till start at -1 and Limit at 0. In the repository's query builder,
        /// non-positive time bounds add no condition and a non-positive limit adds no LIMIT clause.
        /// </summary>
        public AuditRecordFilter()
        {
            Resources = new List<int>();
            Users = new List<int>();
            Servers = new List<int>();
            Classes = new List<int>();
            Subclasses = new List<int>();
            Events = new List<int>();
            Orders = new List<Order>();
            Since = -1;
            Till = -1;
            Limit = 0;
        }

        public List<int> Classes { get; set; }
        public List<int> Events { get; set; }
        public int Limit { get; set; }
        public List<Order> Orders { get; set; }
        public List<int> Servers { get; set; }
        public List<int> Users { get; set; }
        public List<int> Resources { get; set; }
        public double Since { get; set; }
        public List<int> Subclasses { get; set; }
        public double Till { get; set; }
        /// <summary>
        /// MinId is not set by the constructor, so it keeps the default of 0.
        /// </summary>
        public long MinId { get; set; }
    }


    /// <summary>
    /// Records how far synchronisation has progressed, as a reference id paired with a time value.
    /// </summary>
    public class AuditSyncInfo
    {
        public long RefId { get; set; }
        public double Time { get; set; }
    }

}
