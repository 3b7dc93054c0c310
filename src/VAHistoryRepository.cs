/*
 * Provides the shared database logic for analytics history: preparing filters, listing stored
 * channels, reading and writing named DbValues rows, and cleaning up by age or count. Subclasses
 * supply record queries, id reservation and maintenance-id updates. PrepareFilter turns a
 * VAHistoryQueryFilter, plus the caller's cached Channel and Tag dictionaries, into a Dapper
 * parameter object whose member names match the filter properties. Cleanup loops over CleanupDays
 * and then CleanupRecords. Each call takes the write lock from session.Factory, opens its own
 * connection and deletes a bounded number of Records rows, and CleanupResources then drops
 * Channels and Tags left without references. Subclasses may override the chunk size, the SELECT
 * and LIMIT text, DbValues access and the count query.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Dapper;

namespace VMSManagedDatabases {
    using Data;

    /// <summary>
    /// Contains common things between different Repositories
    /// </summary>
    public abstract class VAHistoryRepository : RepositoryShared, IVAHistoryRepository {
        /// <summary>
        /// Maximum text lengths; the Prepare methods of VAHistoryRecord and VAHistoryAsset truncate
        /// to these before data is stored.
        /// </summary>
        public static class DataSizes {
            /// Size of primary key fields, values, and tags
            public const int MaxTagLen = 256;
            /// <summary>
            /// Limit for Value, NormValue, ChannelTitle and asset Tag text in the Prepare methods.
            /// </summary>
            public const int PrimaryKeyStringLen = 256;
            public const int UidStringLen = 100;
            /// <summary>
            /// Limit for a record's Attributes text, which holds the whole space-separated list
            /// rather than a single value.
            /// </summary>
            public const int AttributesTextLen = 4000;
        }

        /// <summary>
        /// Field/table names
        /// </summary>
        public static class DbTableNames {
            public const string DbDetails = "DBDETAILS";
            public const string Records = "Records";
            /// <summary>
            /// Link between a <see cref="VAHistoryRecord"/> and exported <see cref="VAHistoryAsset"/>
            /// </summary>
            public const string VAHistoryAssets = "VAHistoryAssets";

            /// <summary>
            /// Table of named text values such as SystemId and InstanceUid, read by GetDbValue and
            /// written by SetDbValue through its Field and TextValue columns.
            /// </summary>
            public const string DbValues = "DbValues";
            public const string DbSequences = "DbSequences";
        }

        /// <summary>
        /// Dapper maps the MinId and MaxId aliases of GetCount's query onto these properties, so
        /// the names must match the aliases.
        /// </summary>
        protected class MinMax {
            public long MinId { get; set; }
            public long MaxId { get; set; }
        }

        /// <summary>
        /// Get all stored records that meet the <see cref="VAHistoryQueryFilter"/> conditions
        /// </summary>
        /// <param name="filter">filter conditions</param>
        /// <param name="connection">open DB connection</param>
        /// <param name="txn">optional DB transaction</param>
        /// <returns></returns>
        public abstract IList<VAHistoryRecord> GetVAHistoryRecords(
            VAHistoryQueryFilter filter,
            DbConnection connection,
            DbTransaction txn = null);

        /// <summary>
        /// Allocate id(s) for channel or tag
        /// </summary>
        /// <param name="connection">an open connection</param>
        /// <param name="transaction">optional transaction</param>
        /// <param name="amount">how many ids to reserve</param>
        /// <returns>number of ids reserved</returns>
        public abstract long ReserveIdentifiers(DbConnection connection, DbTransaction transaction, long amount);

        /// <summary>
        /// Update MaintenanceId, do not call directly
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public abstract bool UpdateMaintenanceId(DbConnection connection, DbTransaction transaction);

        /// <summary>
        /// Preprocess given filter setting parameters for database call
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="channels">cached channels</param>
        /// <param name="tags">cached tags</param>
        /// <returns></returns>
        protected ExpandoObject PrepareFilter(ref VAHistoryQueryFilter filter, Dictionary<Tuple<Guid, int>, Channel> channels, Dictionary<Guid, Tag> tags) {
            // A '+' anywhere means all terms must match, so "red+car" gives ["red","car"] with
            // And. Otherwise spaces and commas separate the terms, so "red car,big" gives three
            // terms and AttributesMode keeps its current value, Or by default. Empty pieces are
            // dropped in both cases.
            if (filter.HasAttributes) {
                if (filter.Attributes.Contains('+')) {
                    filter.AttributesList = filter.Attributes.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
                    filter.AttributesMode = VAHistoryQueryFilter.AttrMode.And;
                }
                else {
                    filter.AttributesList = filter.Attributes.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }

            // Name and NameNorm are overwritten on the caller's filter with their LIKE patterns,
            // so the copy loop below sends patterns, not raw text; "abc" becomes "%abc%" and blank
            // becomes null.
            filter.Name = filter.SearchName();
            filter.NameNorm = filter.SearchNameNorm();

            // Dapper binds ExpandoObject members as parameters, so each key added to map becomes a
            // parameter of that name.
            dynamic param = new ExpandoObject();
            IDictionary<string, object> map = param;

            // Every public property is copied by name, including the computed HasAttributes and
            // the array properties. Keys added later must not repeat these names, which is why
            // ChannelList and TagList are replaced through the indexer below instead of added
            // again.
            foreach (PropertyInfo pi in filter.GetType().GetProperties()) {
                map.Add(pi.Name, pi.GetValue(filter));
            }

            if (filter.HasAttributes) {
                //adding multiple params for each attribute
                int index = 0;
                foreach (string attr in filter.AttributesList) {
                    // One parameter per term, named AttributesList_0, AttributesList_1 and so on,
                    // each wrapped as %term% for a contains match; the query text must use the
                    // same names and the same count.
                    map.Add(string.Format("{0}_{1}", nameof(filter.AttributesList), index++), $"%{attr}%");
                }
            }
            // Guids missing from the cache are skipped silently; if none match, ChannelList
            // becomes an empty array rather than null.
            if (filter.Channels?.Length > 0) {
                /*
                 * Searching for multiple channels is a bit complicated and must cover 2 cases:
                 * 1. caller passed both clip and obj channels: *then just return ids it requested*
                 * 2. caller passed only one type channel: *then in addition to found ids, add second channelids*
                 */
                HashSet<long> chids = new HashSet<long>();
                foreach (Guid guid in filter.Channels) {
                    // The cache key is (ChannelUid, record type as int), and one Guid can have
                    // separate Clip and Object rows with different Ids. With RecordType Any, a
                    // Guid stored under both types contributes two Ids.
                    if (filter.RecordType == VAHistoryRecordType.Any) {
                        //ask for both clips and objects
                        if (channels.TryGetValue(Tuple.Create(guid, (int)VAHistoryRecordType.Clip), out Channel ch)) {
                            chids.Add(ch.Id);
                        }

                        if (channels.TryGetValue(Tuple.Create(guid, (int)VAHistoryRecordType.Object), out ch)) {
                            chids.Add(ch.Id);
                        }
                    }
                    else {
                        if (channels.TryGetValue(Tuple.Create(guid, (int)filter.RecordType), out Channel ch)) {
                            chids.Add(ch.Id);
                        }
                    }
                }

                // The map already holds the value copied before the lookup, so the indexer
                // overwrites it with the resolved ids.
                filter.ChannelList = chids.ToArray();
                map[nameof(filter.ChannelList)] = filter.ChannelList;
            }
            // Tags resolve by Guid alone; unknown Guids are dropped and the HashSet removes
            // duplicates.
            if (filter.Tags?.Length > 0) {
                HashSet<long> tagids = new HashSet<long>();
                foreach (Guid guid in filter.Tags) {
                    if (tags.TryGetValue(guid, out Tag tag)) {
                        tagids.Add(tag.Id);
                    }
                }

                filter.TagList = tagids.ToArray();
                map[nameof(filter.TagList)] = filter.TagList;
            }

            return param;
        }

        /// <summary>
        /// Get content of 'DbDetails' table
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public IList<DbDetails> GetDbDetails(DbConnection connection, DbTransaction transaction = null) {
            Logger.Trace("");
            string sql = "SELECT * FROM DBDETAILS;";
            // Returns every row as a list, which is empty when the table has no rows.
            return connection.Query<DbDetails>(sql, null, transaction).ToList();
        }

        public virtual VAStoredChannelsResponse GetStoredChannels(DbConnection connection, DbTransaction transaction) {
            // Only the uid and the type are read, so Id and ChannelTitle keep their defaults on
            // the mapped Channel objects.
            const string sql = "SELECT ChannelUid, RecordType FROM Channels";
            List<Channel> channels = connection.Query<Channel>(sql, null, transaction).ToList();

            Dictionary<Guid, VAHistoryRecordType> channelUidToRecordType = new Dictionary<Guid, VAHistoryRecordType>();
            foreach (Channel channel in channels) {
                VAHistoryRecordType recordType = (VAHistoryRecordType)channel.RecordType;

                // Rows that share a Guid are merged with bitwise OR, so a Guid stored once as Clip
                // and once as Object yields one entry with Clip | Object.
                if (channelUidToRecordType.TryGetValue(channel.ChannelUid, out VAHistoryRecordType existingValue)) {
                    channelUidToRecordType[channel.ChannelUid] = existingValue | recordType;
                }
                else {
                    channelUidToRecordType.Add(channel.ChannelUid, recordType);
                }
            }


            // Read from DbValues. Dapper's QueryFirst throws if the row is missing, and Guid.Parse
            // below throws if the stored text is not a Guid.
            string instanceUid = GetDbValue(connection, transaction, "InstanceUid");

            return new VAStoredChannelsResponse
            {
                ChannelInfos = channelUidToRecordType.Select(x => new VAStoredChannelInfo { ChannelGuid = x.Key, RecordTypes = x.Value }).ToList(),
                InstanceUid = Guid.Parse(instanceUid)
            };
        }

        /// <summary>
        /// Remove deleted records from db based on parameters.
        /// </summary>
        /// <param name="maxDays">Keep records for the last N days</param>
        /// <param name="maxRecords">Keep last N records</param>
        /// <param name="session"></param>
        public virtual void Cleanup(int maxDays, long maxRecords, ISession session) {
            bool done;
            // Each round runs age cleanup first, and count cleanup runs only after the age pass
            // reports nothing left. Rounds repeat until both report done. Each helper takes and
            // releases the write lock itself, so other writers can get in between rounds.
            do {
                // Cancellation is checked once per round and throws OperationCanceledException,
                // which stops a long cleanup between chunks.
                session.CancellationToken.ThrowIfCancellationRequested();
                done = true;
                long deletedByDays = 0, deletedByCount = 0;
                // A zero or negative maxDays or maxRecords disables that kind of cleanup; with
                // both disabled the loop ends after one pass.
                if (maxDays > 0) {
                    done = CleanupDays(maxDays, session, out deletedByDays);
                }

                if (maxRecords > 0 && done) {
                    done = CleanupRecords(maxRecords, session, out deletedByCount);
                }

                // Channels and tags are swept only after a round actually deleted records, and
                // once per such round.
                if (deletedByDays > 0 || deletedByCount > 0) {
                    CleanupResources(session);
                }
            } while (!done);
        }

        /// <summary>
        /// Cleanup unused channels/tags
        /// </summary>
        /// <param name="session"></param>
        private void CleanupResources(ISession session) {
            Stopwatch sw = Stopwatch.StartNew();
            int channels = 0;
            int tags = 0;
            // Runs on a fresh connection under the factory write lock with the update isolation
            // level, so both deletes commit together or not at all.
            using (session.Factory.AcquireLock(LockMode.Write)) {
                using (var connection = session.Factory.GetDbConnection()) {
                    connection.Open();
                    using (var txn = connection.BeginTransaction(session.Factory.GetUpdateIsolationLevel())) {
                        // Removes channels that no Records row references through ChannelId.
                        string sql = "DELETE FROM Channels WHERE NOT EXISTS (SELECT ChannelId FROM Records WHERE Channels.Id=Records.ChannelId)";
                        channels = connection.Execute(sql, null, txn);
                        // Removes tags that no RecordTags row points to.
                        sql = "DELETE FROM Tags WHERE NOT EXISTS(SELECT TagId FROM RecordTags WHERE RecordTags.TagId = Tags.Id)";
                        tags = connection.Execute(sql, null, txn);
                        UpdateMaintenanceId(connection, txn);
                        txn.Commit();
                    }
                }
            }

            Logger.Debug($"Deleted {channels} channels, {tags} tags in {sw.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// Insert tags into DB.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="tags">tags to insert</param>
        /// <returns>updated tags with ids</returns>
        public virtual Dictionary<Guid, Tag> ProcessTags(DbConnection connection, DbTransaction transaction, Dictionary<Guid, Tag> tags) {
            // normally classes should override this method and do actual inserts
            return null;
        }

        /// <summary>
        /// Insert channels into DB.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="channels">channels to insert</param>
        /// <returns>updated channels with ids</returns>
        public virtual Dictionary<Tuple<Guid, int>, Channel> ProcessChannels(DbConnection connection, DbTransaction transaction, Dictionary<Tuple<Guid, int>, Channel> channels) {
            // normally classes should override this method and do actual inserts
            return null;
        }

        /// <summary>
        /// Get unique server id stored in the database.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public string GetSystemId(DbConnection connection, DbTransaction transaction) {
            return GetDbValue(connection, transaction, "SystemId");
        }

        /// <summary>
        /// Set unique server id stored in the database.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="systemId"></param>
        public int SetSystemId(DbConnection connection, DbTransaction transaction, string systemId) {
            return SetDbValue(connection, transaction, "SystemId", systemId);
        }


        /// <summary>
        /// Reads one named text value. QueryFirst throws when no row has this Field, and the first
        /// row wins if several do.
        /// </summary>
        protected virtual string GetDbValue(DbConnection connection, DbTransaction transaction, string fieldName) {
            DbValueRecord param = new DbValueRecord() {
                Field = fieldName
            };

            string sql = $"SELECT * FROM DbValues WHERE Field = @Field;";
            return connection.QueryFirst<DbValueRecord>(sql, param, transaction).TextValue;
        }

        /// <summary>
        /// Only updates an existing row. If no row has this Field, nothing is inserted and 0 is
        /// returned, and SetSystemId passes that count on.
        /// </summary>
        protected virtual int SetDbValue(DbConnection connection, DbTransaction transaction, string fieldName, string value) {
            DbValueRecord param = new DbValueRecord() {
                Field = fieldName,
                TextValue = value
            };

            string sql = $"UPDATE DbValues SET TextValue = @TextValue WHERE Field = @Field;";
            return connection.Execute(sql, param, transaction);
        }


        /// <summary>
        /// Number of records to fetch and process per chunk 
        /// </summary>
        /// <returns></returns>
        public virtual int GetChunkSize() {
            // Rows per delete statement in both cleanup helpers. A chunk that deletes fewer rows
            // than this is taken as a sign that nothing matching is left.
            return 10000;
        }

        /// <summary>
        /// Parts are joined with single spaces and null parts become empty text. For example,
        /// ("Id", "Records", null, " ORDER BY Id", "LIMIT 10000") yields SELECT Id FROM Records
        /// ORDER BY Id LIMIT 10000.
        /// </summary>
        protected virtual string GetSelectSql(string what, string from, string where = null, string orderBy = null, string limit = null) {
            return $"SELECT {what} FROM {from} {where} {orderBy} {limit}";
        }

        protected virtual string GetLimitClause(int count) {
            // A count of 0 means no limit, since null leaves the limit slot in GetSelectSql empty.
            return count != 0 ? $"LIMIT {count}" : null;
        }

        /// <summary>
        /// Cleanup by days
        /// </summary>
        /// <param name="days"></param>
        /// <param name="session"></param>
        /// <param name="deleted"></param>
        /// <returns>true if done work</returns>
        private bool CleanupDays(int days, ISession session, out long deleted) {
            Stopwatch sw = Stopwatch.StartNew();
            int chunk = GetChunkSize();
            deleted = 0;
            // Orders by Time so each call takes the oldest rows past the cutoff, at most one chunk
            // of them.
            string sqlselect = GetSelectSql("Id, Time", "Records", " WHERE Time < @Time", " ORDER BY Time", GetLimitClause(chunk));
            // The chunk limit sits in the CTE's SELECT, and DELETE removes just those Ids, so one
            // statement deletes at most one chunk.
            string sqldelete = $"WITH filter AS ({sqlselect}) DELETE FROM Records WHERE Id IN (SELECT Id FROM filter);";
            // The cutoff is the current UTC time minus one extra hour minus the given days, as an
            // OA date comparable with Records.Time. With days = 7, records older than 7 days and 1
            // hour go.
            double oaDate = DateTime.UtcNow.AddHours(-1).AddDays(-days).ToOADate();
            try {
                using (session.Factory.AcquireLock(LockMode.Write)) {
                    using (var connection = session.Factory.GetDbConnection()) {
                        connection.Open();

                        session.CancellationToken.ThrowIfCancellationRequested();

                        var sw1 = Stopwatch.StartNew();

                        int count;
                        // Unlike the other cleanup transactions, this one uses the provider's
                        // default isolation level.
                        using (var txn = connection.BeginTransaction()) {
                            var param = new {
                                Time = oaDate
                            };
                            count = connection.Execute(sqldelete, param, txn);
                            txn.Commit();
                        }

                        deleted += count;
                        Logger.Trace($"Chunk deleted {count} in {sw1.Elapsed}");

                        // A short chunk means no older rows remain, so the method reports done. A
                        // full chunk returns false so that Cleanup calls again, releasing the lock
                        // in between. With a chunk of 10000 and 25000 old rows, three calls delete
                        // 10000, 10000 and 5000.
                        if (count < chunk) {
                            return true;
                        }

                        return false;
                    }
                }
            }
            finally {
                // Runs in finally, so the total is logged even when the call is cancelled or
                // throws.
                sw.Stop();
                Logger.Debug($"Deleted {deleted} in {sw.Elapsed}");
            }
        }

        /// <summary>
        /// Update MaintenanceId row, used to ask other instances to update their cache
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        protected virtual bool UpdateMaintenanceId(DbConnection connection) {
            // Wraps the abstract overload in its own transaction. On false it returns without
            // Commit, so disposing the transaction rolls back anything the overload wrote.
            using (var txn = connection.BeginTransaction()) {
                if (!UpdateMaintenanceId(connection, txn)) {
                    return false;
                }

                txn.Commit();
            }

            return true;
        }

        /// <summary>
        /// Get (approximate) count of objects in the DB.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        protected virtual long GetCount(DbConnection connection, DbTransaction transaction) {
            // Uses MIN and MAX of Id rather than COUNT, so gaps in Id are counted too: MinId 101
            // and MaxId 250 give 150 even if some Ids in between are absent.
            string sql = GetSelectSql("MIN(Id) as MinId, MAX(Id) as MaxId", "Records", null, null, null);
            MinMax r = connection.Query<MinMax>(sql, null, transaction).Single();
            // A MaxId of 0 is taken to mean an empty table, giving 0.
            long count = r.MaxId == 0 ? 0 : (r.MaxId - r.MinId + 1);
            Logger.Trace($"MinId:{r.MinId}, MaxId:{r.MaxId}, Count:{count}");
            return count;
        }

        /// <summary>
        /// Remove records to get records table size under defined limit
        /// </summary>
        /// <param name="maxRecords">target size of the table</param>
        /// <param name="session"></param>
        /// <param name="deleted"></param>
        /// <returns>true if done work</returns>
        private bool CleanupRecords(long maxRecords, ISession session, out long deleted) {
            Stopwatch sw = Stopwatch.StartNew();
            int chunk = GetChunkSize();
            deleted = 0;
            // Deletes the lowest Ids first, one chunk per statement.
            string sqlselect = GetSelectSql("Id", "Records", null, " ORDER BY Id", GetLimitClause(chunk));
            string sqldelete = $"WITH filter AS ({sqlselect}) DELETE FROM Records WHERE Id IN (SELECT Id FROM filter)";
            try {
                using (session.Factory.AcquireLock(LockMode.Write)) {
                    using (var connection = session.Factory.GetDbConnection()) {
                        connection.Open();
                        // Deletes at most ten chunks per call. After that the method returns
                        // false, so Cleanup starts a new round and the lock is released in
                        // between.
                        for (int i = 0; i < 10; i++) {
                            var sw1 = Stopwatch.StartNew();

                            session.CancellationToken.ThrowIfCancellationRequested();

                            long cnt;
                            using (var txn = connection.BeginTransaction(session.Factory.GetReadIsolationLevel())) {
                                // The count is taken in its own read transaction before each
                                // chunk, so deletion stops once the estimate is within maxRecords.
                                // With an estimate of 125000, maxRecords of 100000 and a chunk of
                                // 10000, three chunks go (down to 95000) and then true is
                                // returned.
                                cnt = GetCount(connection, txn);
                            }

                            if (cnt <= maxRecords) {
                                return true;
                            }

                            int count;
                            using (var txn = connection.BeginTransaction(session.Factory.GetUpdateIsolationLevel())) {
                                count = connection.Execute(sqldelete, null, txn);
                                txn.Commit();
                            }

                            deleted += count;
                            Logger.Trace($"Chunk {i} deleted {count} in {sw1.Elapsed}");

                            // A short chunk means the table ran out of rows.
                            if (count < chunk) {
                                return true;
                            }
                        }
                    }
                }

                // Reached only after ten full chunks with the count still above maxRecords.
                return false;
            }
            finally {
                sw.Stop();
                Logger.Debug($"Deleted {deleted} in {sw.Elapsed}");
            }
        }
    }
}
