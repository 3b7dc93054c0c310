/*
 * Wraps a database connection together with an abort operation and a flag saying whether abort is
 * available.
 */
using System;
using System.Data.Common;

namespace VMSManagedDatabases.Data
{
    public interface IExtendedConnection : IDisposable
    {
        DbConnection Connection { get; }

        void Abort();
        bool IsAbortable { get; }
    }
}
