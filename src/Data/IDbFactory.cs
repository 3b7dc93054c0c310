/*
 * Abstracts one database backend: it hands out connections, creates, clears, initializes and tests
 * schemas over them, grants locks by mode, and supplies separate isolation levels for reads and
 * updates.
 */
using System;
using System.Data;
using System.Data.Common;
using VMSManagedDatabases.Serialization;

namespace VMSManagedDatabases.Data
{
    public interface IDbFactory : IDisposable
    {
        string Name { get; }

        void Clear(DbConnection connection);

        void Create(DbConnection connection);

        DbConnection GetDbConnection();

        void Initialize(DbConnection connection, bool overrideSystemId = false);

        DatabaseInfo Test(DbConnection connection, Action<string> log);

        IDisposable AcquireLock(LockMode mode);

        IsolationLevel GetReadIsolationLevel();

        IsolationLevel GetUpdateIsolationLevel();
    }
}
