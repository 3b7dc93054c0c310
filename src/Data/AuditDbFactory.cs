/*
 * Checks and prepares an audit database reached through a DbConnection. Test reads the stored
 * details row and compares its Id and version with the values here. Only when both match does it
 * write and read back a sync record and an audit record, inside transactions that are never
 * committed, filling a DatabaseInfo as it goes. Initialize does the stricter startup check,
 * throwing on an Id mismatch or a newer stored version. Subclasses supply the connection,
 * repository, inserter and schema initializer that these methods call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using VMSManagedDatabases.Serialization;

namespace VMSManagedDatabases.Data
{
    public abstract class AuditDbFactory : IDbFactory
    {
        public string DbId => "63E086B1-5820-4B7E-965F-309F4BEDC144";

        /// <summary>
        /// Casts whatever GetRepository returns, so a repository that does not implement
        /// IAuditRepository makes this throw InvalidCastException.
        /// </summary>
        public IAuditRepository GetAuditRepository() => (IAuditRepository) GetRepository();

        /// <summary>
        /// Returns null unless a subclass overrides it, so callers must cope with having no lock.
        /// </summary>
        public virtual IDisposable AcquireLock(LockMode mode) => null;

        public DatabaseInfo Test(DbConnection connection, Action<string> log)
        {
            var result = new DatabaseInfo {RequiredVersion = RequiredVersion};

            var tables = GetTables(connection);

            // An empty table list marks the database as empty, and only an empty database is
            // reported as creatable.
            result.IsEmpty = !tables.Any();
            result.CanCreate = result.IsEmpty;

            var repository = GetAuditRepository();

            DbDetails details;

            try
            {
                // SingleOrDefault gives null on no rows but throws on more than one, and the catch
                // below reports that as a failure.
                details = repository.GetDbDetails(connection).SingleOrDefault();
            }
            catch (Exception ex)
            {
                // Cannot get connection details
                log("GetDbDetails - Failed");
                log($"{ex.HResult} {ex.Message}");
                // Early returns leave IsValid unset. Version and CanReset also stay unset until
                // the Id has matched.
                return result;
            }

            if (details == null)
            {
                // Cannot get connection details
                log("GetDbDetails - Failed: no records returned");
                return result;
            }

            if (details.DbId != DbId)
            {
                // Mismatched Db Id
                log("GetDbDetails - Failed: wrong database Id");
                return result;
            }

            result.Version = details.DbVersion;
            // Reset is offered as soon as the Id matches, even if the version check below fails.
            result.CanReset = true;

            // For example, a stored version of 2 against RequiredVersion 1 logs "returned 2,
            // expected 1" and stops before any write test.
            if (details.DbVersion != RequiredVersion)
            {
                // Version mismatch
                log(
                    $"DbDetails - Failed: returned {details.DbVersion}, expected {RequiredVersion}");
                return result;
            }

            log("GetDbDetails - Succeeded");

            var hadError = false;

            // Neither transaction is committed, so disposing it at the end of the using block
            // rolls the test writes back.
            using (var transaction = connection.BeginTransaction())
            {
                var syncInfo = new DbSyncInfo
                {
                    RefId = 1000,
                    SystemId = "D1B69C00-5AE6-4AA6-8F6A-74599E52E8A5",
                    Time = 40000
                };

                try
                {
                    repository.UpdateDbSyncInfo(syncInfo, connection, transaction);
                }
                catch (Exception ex)
                {
                    log($"UpdateDbSyncInfo - Failed: {ex.HResult} {ex.Message}");
                    // Errors are recorded rather than returned, so every later step still runs and
                    // logs its outcome.
                    hadError = true;
                }

                try
                {
                    var syncInfo2 = repository.GetDbSyncInfo(syncInfo.SystemId, connection,
                        transaction);
                    // A null record makes the left side null, which never equals 1000, so a
                    // missing row counts as a failure.
                    if (syncInfo2?.RefId == syncInfo.RefId)
                        log("GetDbSyncInfo - Succeeded");
                    else
                    {
                        log("GetDbSyncInfo - Failed: wrong record returned");
                        hadError = true;
                    }
                }
                catch (Exception ex)
                {
                    log($"GetDbSyncInfo - Failed: {ex.HResult} {ex.Message}");
                    hadError = true;
                }
            }

            using (var transaction = connection.BeginTransaction())
            {
                const string text = "шšīы";

                try
                {
                    GetAuditInserter().Insert(new[]
                    {
                        new ExternalAuditRecord
                        {
                            // Set a -1 RefId to ensure that this doesn't fall foul of SQLServer foreign keys
                            RefId = -1,
                            ResourceId1 = -1,
                            Text1 = text
                        }
                    }, connection, transaction);
                    log("InsertAudit - Succeeded");
                }
                catch (Exception ex)
                {
                    log($"InsertAudit - Failed: {ex.HResult} {ex.Message}");
                    hadError = true;
                }

                try
                {
                    var list =
                        repository.GetAuditRecords(new AuditQueryFilter {Limit = 1}, connection,
                            transaction);
                    // Limit 1 asks for at most one row; anything other than exactly one, including
                    // a null list, counts as failure.
                    if ((list != null) && (list.Count == 1))
                    {
                        log("GetAuditRecords - Succeeded");

                        // A text mismatch is only logged and does not set hadError, so missing
                        // Unicode support still leaves the database valid.
                        if (list[0].Text1 == text)
                            log("Unicode test - Succeeded");
                        else
                            log("Unicode test - No unicode support detected");
                    }
                    else
                    {
                        log("GetAuditRecords - Failed: No records returned");
                        hadError = true;
                    }
                }
                catch (Exception ex)
                {
                    log($"GetAuditRecords - Failed: {ex.HResult} {ex.Message}");
                    hadError = true;
                }
            }

            result.IsValid = !hadError;
            return result;
        }

        public abstract IInserter<ExternalAuditRecord> GetAuditInserter();

        public virtual void Initialize(DbConnection connection, bool unused)
        {
            GetTables(connection);
            // Single throws when the details table has zero or several rows, unlike the
            // SingleOrDefault used in Test.
            var details = GetAuditRepository().GetDbDetails(connection).Single();

            if (details.DbId != DbId)
                throw new InvalidOperationException("Database Id mismatch.");

            // Lower stored versions go to Upgrade, higher ones throw, and an equal version returns
            // with nothing done.
            if (details.DbVersion < RequiredVersion)
            {
                Upgrade(connection);
                return;
            }

            if (details.DbVersion > RequiredVersion)
                throw new
                    InvalidOperationException("Database Version is newer than required.");
        }

        protected abstract IDatabaseInitializer GetDatabaseInitializer(DbConnection connection);


        public void Clear(DbConnection connection)
        {
            GetDatabaseInitializer(connection).Clear();
        }

        public void Create(DbConnection connection)
        {
            GetDatabaseInitializer(connection).Create(this);
        }

        private void Upgrade(DbConnection connection)
        {
            throw new NotImplementedException("Upgrade");
        }

        public int RequiredVersion { get; } = 1;

        protected virtual IList<string> GetTables(DbConnection connection)
        {
            // Reads the provider's Tables schema collection and takes the table_name column of
            // each row as a string.
            return connection.GetSchema("Tables").Select().Select(x => x["table_name"]).Cast<string>().ToList();
        }

        public virtual void Dispose()
        {
        }

        #region IDbFactory Members

        public abstract DbConnection GetDbConnection();

        public abstract IRepository GetRepository();

        public abstract string Name { get; }

        public virtual IsolationLevel GetReadIsolationLevel() => IsolationLevel.Unspecified;

        public virtual IsolationLevel GetUpdateIsolationLevel() => IsolationLevel.Unspecified;

        #endregion
    }
}
