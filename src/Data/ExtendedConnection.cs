/*
 * Wraps a DbConnection so it can be handled and disposed through IExtendedConnection; this base
 * version cannot abort.
 */
using System;
using System.Data.Common;

namespace VMSManagedDatabases.Data
{
    public class ExtendedConnection : IExtendedConnection
    {
        public ExtendedConnection(DbConnection connection)
        {
            Connection = connection;
        }

        public DbConnection Connection { get; }

        #region Implementation of IDisposable

        public virtual void Abort()
        {
        }

        public virtual bool IsAbortable => false;

        public void Dispose()
        {
            // Disposing the wrapper disposes the connection it was given, and does nothing if that
            // connection was null.
            Connection?.Dispose();
        }

        #endregion
    }
}
