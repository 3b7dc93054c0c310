/*
 * Builds and runs the SQL for the AUDITLOG, DBDETAILS and DBSYNCINFO tables through Dapper, on a
 * connection supplied by the caller or by the session's factory. Queries are built from small
 * virtual clause builders (SELECT, DELETE, LIMIT), so a subclass can change the dialect while the
 * WHERE and ORDER BY logic stays shared. Cleanup deletes old or surplus audit rows in chunks,
 * committing each chunk in its own transaction. Every loop checks the session's cancellation
 * token, so deletions already committed stay in place if cancellation stops the work.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using VMSManagedDatabases.Data;

namespace VMSManagedDatabases
{
    public abstract class AuditRepository : RepositoryShared, IAuditRepository
    {

        public AuditRepository() : base()
        {
            Logger.Trace("");
        }

        #region Public methods

        /// <summary>
        /// Runs passes until the record-count cleanup reports it is done. The day-based cleanup
        /// repeats on every pass. When maxRecords is 0 or less, completed stays true and a single
        /// pass runs. A false result from CleanupRecords means it deleted 100 full chunks and the
        /// table was still too large, so the loop goes round again.
        /// </summary>
        public virtual void Cleanup(int maxDays, long maxRecords, ISession session)
        {
            bool completed = true;
            do
            {
                session.CancellationToken.ThrowIfCancellationRequested();

                completed = true;
                if( maxDays > 0 )
                {
                    CleanupDays( maxDays, session );
                }

                if( maxRecords > 0 )
                {
                    completed = CleanupRecords( maxRecords, session );
                }

            } while( !completed );
        }

        public IList<ExternalAuditRecord> GetAuditRecords(AuditQueryFilter auditQueryFilter, DbConnection connection, DbTransaction transaction = null)
        {
            Logger.Trace("");

            var limitClause = GetLimitClause( auditQueryFilter.Limit );
            var whereClause = GetWhereClause( auditQueryFilter );
            var orderByClause = GetOrderByClause( auditQueryFilter );

            var sql = GetSelectSql("*", "AUDITLOG", whereClause, orderByClause, limitClause );

            return connection.Query<ExternalAuditRecord>( sql, auditQueryFilter, transaction, commandType: CommandType.Text ).ToList();
        }

        /// <summary>
        /// The maximum number of rows one DELETE removes. It also decides when a chunk loop stops:
        /// a chunk that removes fewer rows than this is treated as the last one.
        /// </summary>
        public virtual int GetChunkSize()
        {
            return 10000;
        }

        public IList<DbDetails> GetDbDetails(DbConnection connection, DbTransaction transaction = null)
        {
            Logger.Trace("");

            string sql = "SELECT * FROM DBDETAILS;";

            return connection.Query<DbDetails>(sql, null, transaction, commandType: System.Data.CommandType.Text).ToList();
        }

        /// <summary>
        /// Returns the first row for the given system id, or null when there is none.
        /// </summary>
        public DbSyncInfo GetDbSyncInfo(string systemId, DbConnection connection, DbTransaction transaction = null)
        {
            Logger.Trace("");

            return connection.Query<DbSyncInfo>( "SELECT * FROM DBSYNCINFO WHERE SystemId=@SystemId;", new DbSyncInfo() { SystemId = systemId }, transaction, commandType: System.Data.CommandType.Text ).FirstOrDefault();
        }

        public void UpdateDbSyncInfo(DbSyncInfo dbSyncInfo, DbConnection connection, DbTransaction transaction = null)
        {
            UpdateDbSyncInfo(connection, dbSyncInfo, transaction );
        }
        #endregion
        #region Protected methods

        protected string GenerateGetAuditRecordsQuery(AuditQueryFilter auditQueryFilter)
        {
            var singleSqlConditions = new List<string>();
            if (auditQueryFilter.MinRefId > 0)
            {
                singleSqlConditions.Add("RefId>=@MinRefId");
            }

            if (auditQueryFilter.Since > 0)
            {
                singleSqlConditions.Add("Time>=@Since");
            }

            if (auditQueryFilter.Till > 0)
            {
                singleSqlConditions.Add("Time<@Till");
            }

            if (auditQueryFilter.Classes?.Count > 0)
            {
                var values = string.Join(",", auditQueryFilter.Classes);
                singleSqlConditions.Add($"Class IN ({values})");
            }

            if (auditQueryFilter.Subclasses?.Count > 0)
            {
                var values = string.Join(",", auditQueryFilter.Subclasses);
                singleSqlConditions.Add($"Subclass IN ({values})");
            }

            if (auditQueryFilter.Events?.Count > 0)
            {
                var values = string.Join(",", auditQueryFilter.Events);
                singleSqlConditions.Add($"Event IN ({values})");
            }

            if (auditQueryFilter.Servers?.Count > 0)
            {
                var values = string.Join(",", auditQueryFilter.Servers);
                singleSqlConditions.Add($"ServerId IN ({values})");
            }

            if (auditQueryFilter.Users?.Count > 0)
            {
                var values = string.Join(",", auditQueryFilter.Users);
                singleSqlConditions.Add($"UserId IN ({values})");
            }

            if (auditQueryFilter.Resources?.Count > 0)
            {
                var values = string.Join(",", auditQueryFilter.Resources);
                // The resource test matches either resource column, and it is wrapped in
                // parentheses so that the outer AND joins cannot split the OR.
                var resourcesSqlConditions = string.Join(" OR ", new string[]
                {
                    $"ResourceId1 IN ({values})",
                    $"ResourceId2 IN ({values})"
                });

                singleSqlConditions.Add($"({resourcesSqlConditions})");
            }

            if (!singleSqlConditions.Any())
            {
                return null;
            }

            return string.Join(" AND ", singleSqlConditions);
        }

        protected virtual string GetLimitClause(int count)
        {
            return count <= 0 ? null : $"LIMIT {count}";
        }

        protected string GetOrderByClause(AuditQueryFilter auditQueryFilter)
        {
            // Only the first Orders entry matters. A null or empty list, or any value other than
            // TimeDesc, gives ascending time order, so an ORDER BY clause is always produced.
            var order = auditQueryFilter.Orders?.FirstOrDefault() == AuditRecordFilter.Order.TimeDesc ? " DESC" : null;

            return $" ORDER BY Time{order}";
        }

        protected virtual string GetSelectSql(string what, string from, string where = null, string orderBy = null, string limit = null)
        {
            // Null parts interpolate as empty strings, leaving only extra spaces in the SQL.
            return $"SELECT {what} FROM {from} {where} {orderBy} {limit}";
        }

        protected virtual string GetDeleteSql(string from, string where = null, string orderBy = null, string limit = null, string what = null)
        {
            // The base form ignores the what argument, which an overriding dialect may use.
            return $"DELETE FROM {from} {where} {orderBy} {limit}";
        }

        /// <summary>
        /// Wraps the combined conditions in parentheses behind WHERE, or returns null so the select
        /// has no WHERE at all.
        /// </summary>
        protected string GetWhereClause(AuditQueryFilter auditQueryFilter)
        {
            var sql = GenerateGetAuditRecordsQuery(auditQueryFilter);
            if (string.IsNullOrWhiteSpace(sql))
            {
                return null;
            }

            return $" WHERE ({sql})";
        }

        protected void CleanupDays(int days, ISession session)
        {
            var totalAffected = 0L;
            var stopwatch = Stopwatch.StartNew();

            var chunkSize = GetChunkSize();
            var deleteSql = GetDeleteSql("AUDITLOG", "WHERE Time<@Time", " ORDER BY Time", GetLimitClause(chunkSize), "Id");

            // The cutoff is today's OLE Automation date, truncated to whole days, minus the
            // retention period. Example: a current value of 45000.7 with days=30 gives 44970, so
            // rows with Time below 44970 are deleted.
            double timeLimit = (int)DateTime.UtcNow.ToOADate() - days;

            using (var connection = session.Factory.GetDbConnection())
            {
                connection.Open();

                int affected;

                // Deletes the oldest qualifying rows chunk by chunk, each in its own committed
                // transaction, and stops once a chunk removes fewer rows than the chunk size.
                do
                {
                    session.CancellationToken.ThrowIfCancellationRequested();

                    var cleanupStopwatch = Stopwatch.StartNew();

                    using( var transaction = connection.BeginTransaction(session.Factory.GetUpdateIsolationLevel()) )
                    {
                        affected = connection.Execute(deleteSql, new { Time = timeLimit }, transaction, commandType: CommandType.Text);

                        transaction.Commit();
                    }

                    totalAffected += affected;
                    Logger.Trace($"Chunk deleted {affected} in {cleanupStopwatch.Elapsed}");

                } while (affected >= chunkSize);
            }

            stopwatch.Stop();
            Logger.Debug($"Deleted {totalAffected} in {stopwatch.Elapsed}");
        }

        #endregion
        #region PrivateMethods

        /// <summary>
        /// Receives the smallest and largest audit Id from a single aggregate query.
        /// </summary>
        class MinMax
        {
            public long MinId { get; set; }
            public long MaxId { get; set; }
        }

        /// <summary>
        /// Estimates the row count from the Id span instead of counting rows. Example: Ids 5 to 14
        /// give 10. Gaps in the Ids make the estimate larger than the real count.
        /// </summary>
        protected virtual long GetCount(DbConnection connection, DbTransaction transaction)
        {
            var cmd = GetSelectSql("MIN(Id) as MinId, MAX(Id) as MaxId", "AUDITLOG", null, null, null);

            MinMax minMax = connection.Query<MinMax>(cmd, null, transaction, commandType: System.Data.CommandType.Text).Single();
            return minMax.MaxId - minMax.MinId + 1;
        }

        /// <summary>
        /// Returns true when the estimated count is within maxRecords, or when a chunk comes back
        /// short. Returns false after 100 full chunks, which lets Cleanup call again. Rows go in
        /// ascending Id order, oldest first.
        /// </summary>
        bool CleanupRecords(long maxRecords, ISession session)
        {
            var totalAffected = 0L;
            var stopwatch = Stopwatch.StartNew();
            var chunkSize = GetChunkSize();
            var deleteSql = GetDeleteSql("AUDITLOG", null, " ORDER BY Id", GetLimitClause(chunkSize), "Id");

            try
            {
                using( var connection = session.Factory.GetDbConnection() )
                {
                    connection.Open();

                    for (var retry = 0; retry < 100; ++retry)
                    {
                        var cleanupStopwatch = Stopwatch.StartNew();
                        session.CancellationToken.ThrowIfCancellationRequested();

                        var count = 0L;
                        // The count runs in a read transaction that is disposed without a commit,
                        // since it only reads.
                        using( var transaction = connection.BeginTransaction(session.Factory.GetReadIsolationLevel()) )
                        {
                            count = GetCount(connection, transaction);
                        }

                        if (count <= maxRecords)
                        {
                            return true;
                        }

                        int affected;

                        using( var transaction = connection.BeginTransaction(session.Factory.GetUpdateIsolationLevel()) )
                        {
                            affected = connection.Execute(deleteSql, null, transaction, commandType: System.Data.CommandType.Text);

                            transaction.Commit();
                        }

                        totalAffected += affected;
                        Logger.Trace($"Chunk deleted {affected} in {cleanupStopwatch.Elapsed}");

                        if (affected < chunkSize)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            finally
            {
                stopwatch.Stop();
                Logger.Debug($"Deleted {totalAffected} in {stopwatch.Elapsed}");
            }
        }

        /// <summary>
        /// Upserts by SystemId: it looks for an existing row, then inserts or updates inside the
        /// caller's transaction, so both steps share one isolation scope.
        /// </summary>
        void UpdateDbSyncInfo(DbConnection connection, DbSyncInfo dbSyncInfo, DbTransaction transaction)
        {
            var existingItem = connection.Query<DbSyncInfo>("SELECT * FROM DBSYNCINFO WHERE SystemId=@SystemId;", dbSyncInfo, transaction, commandType: System.Data.CommandType.Text).FirstOrDefault();

            var sql = existingItem == null ?
                "INSERT INTO DBSYNCINFO (SystemId, RefId, Time) VALUES (@SystemId, @RefId, @Time);" :
                "UPDATE DBSYNCINFO SET RefId=@RefId, Time=@Time WHERE SystemId=@SystemId;";

            connection.Execute(sql, dbSyncInfo, transaction, commandType: CommandType.Text);
        }

        #endregion
    }
}
