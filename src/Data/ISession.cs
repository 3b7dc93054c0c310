/*
 * A session bundles a factory, a connection, services and a cancellation token, and is disposable.
 */
using System;
using System.Data.Common;
using System.Threading;

namespace VMSManagedDatabases.Data
{
    public interface ISession : IServiceProvider, IDisposable
    {
        IServiceProvider Services { get; }

        IDbFactory Factory { get; }

        DbConnection Connection { get; }

        CancellationToken CancellationToken { get; }
    }
}
