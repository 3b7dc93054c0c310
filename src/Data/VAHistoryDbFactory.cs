/*
 * Checks and prepares a VA history database that is also tied to the system id string passed to
 * the constructor. Test may create the schema first when AutoCreateSchema is on, then checks the
 * stored details and, when CheckSystemId is set, the stored system id. Only if these checks pass
 * does it call TestTables to insert and read back a history record inside an uncommitted
 * transaction. Initialize applies the same checks as exceptions and can overwrite the stored
 * system id first. Subclasses supply the connection, repository, inserters and schema initializer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using VMSManagedDatabases.Serialization;

namespace VMSManagedDatabases.Data
{
    public abstract class VAHistoryDbFactory : LoggableObject, IDbFactory
    {
        public VAHistoryDbFactory(string systemId)
        {
            SystemId = systemId;
        }

        #region Abstract Base Class Implementation

        public string DbId => "0B75CE67-C02F-4602-BAC2-AEC41B13A367";

        /// <summary>
        /// Both return null unless overridden, so callers must check the result before inserting
        /// records or tags.
        /// </summary>
        public virtual IInserter<Record> GetRecordInserter() => null;
        public virtual IInserter<RecordTag> GetRecordTagInserter() => null;
        public abstract IInserter<VAHistoryRecord> GetVAHistoryInserter();
        public abstract IInserter<VAHistoryAsset> GetVAAssetInserter();

        public abstract DbConnection GetDbConnection();

        public abstract IRepository GetRepository();
        /// <summary>
        /// Casts whatever GetRepository returns, so a repository that does not implement
        /// IVAHistoryRepository makes this throw InvalidCastException.
        /// </summary>
        public IVAHistoryRepository GetVAHistoryRepository() => (IVAHistoryRepository) GetRepository();

        public abstract string Name { get; }

        public virtual IDisposable AcquireLock(LockMode mode) => null;
        public virtual IsolationLevel GetReadIsolationLevel() => IsolationLevel.Unspecified;
        public virtual IsolationLevel GetUpdateIsolationLevel() => IsolationLevel.Unspecified;
        /// <summary>
        /// Subclasses can override the default of 1000 rows per insert batch.
        /// </summary>
        public virtual int GetInsertBatchSize() => 1000;

        public DatabaseInfo Test(DbConnection connection, Action<string> log)
        {
            var hadError = false;

            var result = new DatabaseInfo {RequiredVersion = RequiredVersion};

            // The schema is created only when no tables exist and the subclass enables this. A
            // failure is logged, and the test carries on with whatever tables exist.
            if (!GetTables(connection).Any() && AutoCreateSchema)
                try
                {
                    Create(connection);
                }
                catch (Exception ex)
                {
                    log("CreateSchema - Failed");
                    log($"{ex.HResult} {ex.Message}");
                }

            // The tables are listed again so that IsEmpty reflects any schema just created.
            var tables = GetTables(connection);

            result.IsEmpty = !tables.Any();

            result.CanCreate = result.IsEmpty;

            DbDetails details;

            var repository = GetVAHistoryRepository();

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
            result.CanReset = true;

            // Unlike the audit factory, a version mismatch does not return here. It sets hadError,
            // so the system id is still read and reported before the return below.
            if (details.DbVersion != RequiredVersion)
            {
                // Version mismatch
                log(
                    $"DbDetails - Failed: returned {details.DbVersion}, expected {RequiredVersion}");
                hadError = true;
            }
            else
            {
                log("GetDbDetails - Succeeded");
            }

            // The stored id is put into the result whether or not CheckSystemId is set.
            var systemId = repository.GetSystemId(connection);
            result.SystemId = systemId;

            if (CheckSystemId)
            {
                if (systemId != SystemId)
                {
                    log("System Id check - Failed: wrong System Id");
                    hadError = true;
                }
                else
                {
                    log("System Id check - Succeeded");
                }
            }

            // Any earlier failure returns before the write test and leaves IsValid unset.
            if (hadError)
                return result;

            // The transaction is never committed, so disposing it rolls back the test record.
            using (var transaction = connection.BeginTransaction())
            {
                // TestTables returns true when a step failed, not when it succeeded.
                if (TestTables(connection, transaction, repository, log)) hadError = true;
            }

            result.IsValid = !hadError;

            return result;
        }

        /// <summary>
        /// Inserts one record under a freshly reserved id, then asks for one record back. Each step
        /// has its own try block, so both steps run and log their outcome even if the first fails.
        /// </summary>
        protected virtual bool TestTables(DbConnection connection, DbTransaction transaction,
            IVAHistoryRepository repository, Action<string> log)
        {
            var hadError = false;
            try
            {
                GetVAHistoryInserter().Insert(new[]
                {
                    new VAHistoryRecord
                    {
                        // Set 1 to ensure that this doesn't fall foul of SQLServer foreign keys
                        Id = repository.ReserveIdentifiers(connection, transaction, 1)
                    }
                }, connection, transaction);
                log("InsertVAHistory - Succeeded");
            }
            catch (Exception e)
            {
                log($"InsertVAHistory - Failed: {e.HResult} {e.Message}");
                hadError = true;
            }

            try
            {
                var list = repository.GetVAHistoryRecords(new VAHistoryQueryFilter {Limit = 1},
                    connection, transaction);
                // Anything other than exactly one row, including a null list, counts as failure.
                if ((list != null) && (list.Count == 1))
                    log("GetVAHistoryRecords - Succeeded");
                else
                {
                    log("GetVAHistoryRecords - Failed: No records returned");
                    hadError = true;
                }
            }
            catch (Exception e)
            {
                log($"GetVAHistoryRecords - Failed: {e.HResult} {e.Message}");
                hadError = true;
            }

            return hadError;
        }

        protected abstract IDatabaseInitializer GetDatabaseInitializer(DbConnection connection);


        #endregion

        #region Fields/Properties

        public string SystemId { get; }
        /// <summary>
        /// This is off unless a subclass overrides it to let Test and Initialize build the schema
        /// in an empty database.
        /// </summary>
        protected virtual bool AutoCreateSchema => false;

        #endregion

        #region IDbFactory Members

        /// <summary>
        /// Checks run in this order: DbId, then a newer stored version throws, then the optional
        /// system id overwrite, then the system id comparison, and finally Upgrade for an older
        /// version. The overwrite happens before the comparison reads the stored id back.
        /// </summary>
        public virtual void Initialize(DbConnection connection, bool overrideSystemId = false)
        {
            if (!GetTables(connection).Any() && AutoCreateSchema)
                Create(connection);

            var repository = GetVAHistoryRepository();

            // Single throws when the details table has zero or several rows.
            var details = repository.GetDbDetails(connection).Single();

            if (details.DbId != DbId)
                throw new InvalidOperationException("Database Id mismatch.");

            if (details.DbVersion > RequiredVersion)
                throw new
                    InvalidOperationException("Database Version is newer than required.");

            if (overrideSystemId)
                repository.SetSystemId(connection, null, SystemId);

            if (CheckSystemId)
                if (repository.GetSystemId(connection) != SystemId)
                    throw new InvalidOperationException("System Id mismatch.");

            if (details.DbVersion < RequiredVersion)
                Upgrade(connection);
        }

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

        #endregion

        #region IExtendedDbFactory Members

        public virtual IExtendedConnection GetExtendedConnection()
        {
            // Wraps a new connection from GetDbConnection on each call, and disposing the wrapper
            // disposes that connection.
            return new ExtendedConnection(GetDbConnection());
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Defaults to true, and only subclasses can switch the system id check off.
        /// </summary>
        public bool CheckSystemId { get; protected set; } = true;

        #endregion
    }
}
