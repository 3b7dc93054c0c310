/*
 * Declares the audit-record data contract: filtered record queries, reading and updating
 * per-system sync info, and cleanup bounded by age in days and record count, run through a
 * session.
 */
using System.Collections.Generic;
using System.Data.Common;

namespace VMSManagedDatabases.Data
{
    public interface IAuditRepository : IRepository
    {
        IList<ExternalAuditRecord> GetAuditRecords(AuditQueryFilter auditQueryFilter, DbConnection connection, DbTransaction transaction = null);
        DbSyncInfo GetDbSyncInfo(string systemId, DbConnection connection, DbTransaction transaction = null);
        void UpdateDbSyncInfo(DbSyncInfo dbSyncInfo, DbConnection connection, DbTransaction transaction = null);
        void Cleanup(int maxDays, long maxRecords, ISession session);
    }
}
