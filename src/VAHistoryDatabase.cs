/*
 * Stores and reads video-analytics history in PostgreSQL on top of ManagedDatabase, which supplies
 * Factory, OpenConnection, ApplyLimit, Logger and the cleanup hook. Inserts go in batches, and
 * each batch gets its own transaction with identifiers reserved up front. A read registers its
 * connection under the caller's cookie in a shared concurrent dictionary while the query runs, so
 * CancelGetRecordsRequest, called from another thread, can abort it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace VMSManagedDatabases {
    using Data;

    /// <summary>
    /// The server's video-analytics history, stored in PostgreSQL
    /// </summary>
    public class VAHistoryDatabase : ManagedDatabase<VAHistoryDbFactory>, IVAHistoryDatabase {
        /// <summary>
        /// Connections of the running GetRecords requests by their cookies
        /// </summary>
        private readonly ConcurrentDictionary<int, IExtendedConnection> _requests = new ConcurrentDictionary<int, IExtendedConnection>();

        public VAHistoryDatabase(IDatabaseEventHandler eventHandler) : base(eventHandler) {
        }

        #region IVAHistoryDatabase Members

        public void InsertRecords(List<VAHistoryRecord> records) {
            foreach (VAHistoryRecord record in records) {
                record.Prepare();
            }

            IVAHistoryRepository repository = Factory.GetVAHistoryRepository();
            using (var connection = OpenConnection()) {
                // Each batch of up to GetInsertBatchSize records commits on its own, so a failure
                // in a later batch leaves earlier batches stored. An empty list starts no
                // transaction.
                foreach (VAHistoryRecord[] batch in records.Chunk(Factory.GetInsertBatchSize())) {
                    using (var txn = connection.BeginTransaction(Factory.GetUpdateIsolationLevel())) {
                        // The reserved block starts at id: for a batch of three and a return of
                        // 100, the records get 100, 101 and 102, and each asset takes its record's
                        // id.
                        long id = repository.ReserveIdentifiers(connection, txn, batch.Length);
                        foreach (VAHistoryRecord record in batch) {
                            record.Id = id++;
                            foreach (VAHistoryAsset asset in record.Assets) {
                                asset.VAHistoryRecord_Id = record.Id;
                            }
                        }

                        Factory.GetVAHistoryInserter().Insert(batch, connection, txn);
                        Factory.GetVAAssetInserter().Insert(batch.SelectMany(x => x.Assets), connection, txn);
                        txn.Commit();
                    }
                }
            }
        }

        public List<VAHistoryRecord> GetRecords(int cookie, VAHistoryQueryFilter filter, out bool isLimitExceeded) {
            // The query works on a copy: the repository rewrites the filter it is given
            VAHistoryQueryFilter queryFilter = filter.Clone();
            // Asking for one row beyond the limit shows whether more matched. With Limit 2 and
            // three matches the query returns three, ApplyLimit keeps two and isLimitExceeded
            // comes back true. Limit 0 is not raised.
            if (queryFilter.Limit > 0) {
                queryFilter.Limit++;
            }

            IList<VAHistoryRecord> records;
            using (IExtendedConnection connection = Factory.GetExtendedConnection()) {
                connection.Connection.Open();
                // The connection is registered only after Open, so a cancel that arrives earlier
                // returns false, and a reused cookie replaces the earlier entry. The finally
                // removes the entry on success, failure or abort.
                _requests[cookie] = connection;
                try {
                    records = Factory.GetVAHistoryRepository().GetVAHistoryRecords(queryFilter, connection.Connection);
                }
                finally {
                    _requests.TryRemove(cookie, out _);
                }
            }

            return ApplyLimit(records, filter.Limit, out isLimitExceeded);
        }

        public bool CancelGetRecordsRequest(int cookie) {
            if (!_requests.TryGetValue(cookie, out IExtendedConnection connection) || !connection.IsAbortable) {
                return false;
            }

            Logger.Debug($"Aborting request {cookie}");
            connection.Abort();
            return true;
        }

        public VAStoredChannelsResponse GetStoredChannels() {
            using (var connection = OpenConnection()) {
                return Factory.GetVAHistoryRepository().GetStoredChannels(connection, null);
            }
        }

        #endregion

        #region ManagedDatabase Members

        protected override VAHistoryDbFactory CreateFactory(string connectionString, string systemId) {
            return new PgVAHistoryDbFactory(connectionString, systemId);
        }

        protected override void Cleanup(VAHistoryDbFactory factory, int maxDays, long maxRecords, ISession session) {
            factory.GetVAHistoryRepository().Cleanup(maxDays, maxRecords, session);
        }

        #endregion
    }
}
