/*
 * Stores and reads the server's audit log in PostgreSQL. Every public call opens its own
 * connection through the factory made by SetConfiguration, converts between AuditRecord and the
 * AUDITLOG row type, and leaves the SQL to the audit repository and inserter. Rows and the sync
 * point are written in one transaction, so GetLastSyncInfo reports the greatest Id stored for this
 * SystemId. The hourly cleanup in the base class reaches the repository through Cleanup, with the
 * configured retention limits.
 */
using System.Collections.Generic;
using System.Linq;
using VMSManagedDatabases.Data;

namespace VMSManagedDatabases
{
    /// <summary>
    /// The server's audit log, stored in PostgreSQL
    /// </summary>
    public class AuditDatabase : ManagedDatabase<AuditDbFactory>, IAuditDatabase
    {
        public AuditDatabase(IDatabaseEventHandler eventHandler) : base(eventHandler)
        {
        }

        #region IAuditDatabase Members

        public AuditSyncInfo GetLastSyncInfo()
        {
            using (var connection = OpenConnection())
            {
                var syncInfo = Factory.GetAuditRepository().GetDbSyncInfo(SystemId, connection);
                // With no sync info stored for this SystemId, RefId and Time are both 0, so a
                // first run numbers its records from 1.
                return new AuditSyncInfo { RefId = syncInfo?.RefId ?? 0, Time = syncInfo?.Time ?? 0 };
            }
        }

        public List<AuditRecord> GetRecords(AuditRecordFilter auditRecordFilter, out bool isLimitExceeded)
        {
            var queryFilter = AuditQueryFilter.FromAuditRecordFilter(auditRecordFilter);
            // One extra row is asked for so that ApplyLimit can tell whether more rows matched; a
            // Limit of 0 or less is passed on unchanged. Example: Limit 10 is queried as 11; if 11
            // rows come back, 10 are returned and isLimitExceeded is true.
            if (queryFilter.Limit > 0)
                queryFilter.Limit++;

            using (var connection = OpenConnection())
            {
                var rows = Factory.GetAuditRepository().GetAuditRecords(queryFilter, connection);
                // The caller's own Limit is used here, not the incremented copy in queryFilter.
                return ApplyLimit(rows, auditRecordFilter.Limit, out isLimitExceeded).Select(x => x.ToAuditRecord()).ToList();
            }
        }

        public void InsertRecords(List<AuditRecord> records)
        {
            // An empty list returns before any connection is opened, and the sync info stays as it
            // was.
            if (!records.Any())
                return;

            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction(Factory.GetUpdateIsolationLevel()))
            {
                Factory.GetAuditInserter().Insert(records.Select(ExternalAuditRecord.FromAuditRecord), connection, transaction);

                // The sync point is the record with the greatest Id, not the last one in list
                // order; its Time is stored with it.
                var last = records.MaxBy(x => x.Id);
                Factory.GetAuditRepository().UpdateDbSyncInfo(new DbSyncInfo { SystemId = SystemId, RefId = last.Id, Time = last.Time }, connection, transaction);

                // Without this Commit, for example after an exception, disposing the transaction
                // rolls back both the rows and the sync info.
                transaction.Commit();
            }
        }

        #endregion
        #region ManagedDatabase Members

        protected override AuditDbFactory CreateFactory(string connectionString, string systemId)
        {
            return new PgAuditDbFactory(connectionString);
        }

        protected override void Cleanup(AuditDbFactory factory, int maxDays, long maxRecords, ISession session)
        {
            factory.GetAuditRepository().Cleanup(maxDays, maxRecords, session);
        }

        #endregion
    }
}
