/*
 * Carries the conditions of an audit query, copied from the public AuditRecordFilter, with MinId
 * renamed MinRefId because AUDITLOG keeps the caller's id in its RefId column.
 */
using System.Collections.Generic;

namespace VMSManagedDatabases.Data
{
    /// <summary>
    /// Conditions of an AUDITLOG query; the values are passed to the query as its parameters
    /// </summary>
    public class AuditQueryFilter
    {
        public List<int> Classes { get; set; }
        public List<int> Events { get; set; }
        public int Limit { get; set; }
        public long MinRefId { get; set; }
        public List<AuditRecordFilter.Order> Orders { get; set; }
        public List<int> Resources { get; set; }
        public List<int> Servers { get; set; }
        public double Since { get; set; }
        public List<int> Subclasses { get; set; }
        public double Till { get; set; }
        public List<int> Users { get; set; }

        public static AuditQueryFilter FromAuditRecordFilter(AuditRecordFilter filter)
        {
            // The lists are assigned by reference, so the query filter shares them with the
            // caller's filter; Limit is a copied value, so AuditDatabase can add one to it here
            // while the caller's Limit stays intact for ApplyLimit.
            return new AuditQueryFilter
            {
                Classes = filter.Classes,
                Events = filter.Events,
                Limit = filter.Limit,
                MinRefId = filter.MinId,
                Orders = filter.Orders,
                Resources = filter.Resources,
                Servers = filter.Servers,
                Since = filter.Since,
                Subclasses = filter.Subclasses,
                Till = filter.Till,
                Users = filter.Users
            };
        }
    }
}
