/*
 * PostgreSQL factory for the audit database: connections from its connection string, one
 * repository reused for all calls, a new inserter on each call, and the initializer for the Audit
 * schema script. Initialize creates the schema when the database has no tables, then runs the base
 * initialization.
 */
using System.Data.Common;
using System.Linq;
using Npgsql;

namespace VMSManagedDatabases.Data
{
    public class PgAuditDbFactory : AuditDbFactory
    {
        private readonly string _connectionString;
        private readonly PgAuditRepository _repository = new PgAuditRepository();

        public PgAuditDbFactory(string connectionString)
        {
            _connectionString = connectionString;
        }

        public override string Name => "PostgreSQL";

        public override DbConnection GetDbConnection() => new NpgsqlConnection(_connectionString);

        public override IRepository GetRepository() => _repository;

        public override IInserter<ExternalAuditRecord> GetAuditInserter() => new PgInserter<ExternalAuditRecord>();

        /// <summary>
        /// An empty database gets its schema first
        /// </summary>
        public override void Initialize(DbConnection connection, bool unused)
        {
            // Only when GetTables returns nothing is the script run; a database with tables goes
            // to base.Initialize as it is.
            if (!GetTables(connection).Any())
                Create(connection);

            base.Initialize(connection, unused);
        }

        protected override IDatabaseInitializer GetDatabaseInitializer(DbConnection connection)
        {
            // These names must match the tables the Audit script creates, because Clear drops
            // exactly these.
            return new PgDatabaseInitializer(connection, "Audit", "AUDITLOG", "DBSYNCINFO", "DBDETAILS");
        }
    }
}
