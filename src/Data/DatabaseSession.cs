/*
 * Bundles what one piece of background work needs: the factory, one connection created on first
 * use and disposed with the session, and the token that tells the work to stop.
 */
using System;
using System.Data.Common;
using System.Threading;

namespace VMSManagedDatabases.Data
{
    /// <summary>
    /// The factory, a connection and the cancellation token of one piece of background work
    /// </summary>
    public class DatabaseSession : ISession
    {
        private DbConnection _connection;

        public DatabaseSession(IDbFactory factory, CancellationToken cancellationToken)
        {
            Factory = factory;
            CancellationToken = cancellationToken;
        }

        public IServiceProvider Services => this;

        public IDbFactory Factory { get; }

        /// <summary>
        /// Created on first access but not opened here; later accesses reuse the same connection.
        /// </summary>
        public DbConnection Connection => _connection ?? (_connection = Factory.GetDbConnection());

        public CancellationToken CancellationToken { get; }

        public object GetService(Type serviceType)
        {
            // Returns this session for any type it is an instance of, such as ISession or
            // IServiceProvider; every other type gives null.
            return serviceType.IsInstanceOfType(this) ? this : null;
        }

        public void Dispose()
        {
            _connection?.Dispose();
        }
    }
}
