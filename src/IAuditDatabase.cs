/*
 * Higher-level audit database API: sync state, filtered reads that flag an exceeded limit,
 * inserts, configuration, testing and termination.
 */
using System.Collections.Generic;

namespace VMSManagedDatabases
{
    public interface IAuditDatabase
    {
        AuditSyncInfo GetLastSyncInfo();
        List<AuditRecord> GetRecords(AuditRecordFilter auditRecordFilter, out bool isLimitExceeded);
        void InsertRecords(List<AuditRecord> records);
        void SetConfiguration(DatabaseConfiguration config);
        void Terminate();
        string TestConfiguration(string data);
    }
}
