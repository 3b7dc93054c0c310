using System.Data.Common;
using Dapper;
using Npgsql;

namespace VMSManagedDatabases.Data
{
    /// <summary>
    /// Connection whose running query can be cancelled from another thread
    /// </summary>
    public class PgExtendedConnection : ExtendedConnection
    {
        private readonly IDbFactory _factory;

        public PgExtendedConnection(DbConnection connection, IDbFactory factory) : base(connection)
        {
            _factory = factory;
        }

        public override bool IsAbortable => true;

        /// <summary>
        /// Cancels the query running on this connection, through a second connection
        /// </summary>
        public override void Abort()
        {
            var processId = ((NpgsqlConnection)Connection).ProcessID;

            using (var connection = _factory.GetDbConnection())
            {
                connection.Open();
                connection.Execute("SELECT pg_cancel_backend(@ProcessId);", new { ProcessId = processId });
            }
        }
    }
}
