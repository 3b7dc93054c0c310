/*
 * PostgreSQL factory for VA history: connections from its connection string, one repository reused
 * for all calls, generic inserters for Records and RecordTags rows, and the two inserters that
 * resolve channel and tag ids before writing those rows. Its extended connections can cancel a
 * running query from a second connection.
 */
using System.Data.Common;
using Npgsql;

namespace VMSManagedDatabases.Data
{
    public class PgVAHistoryDbFactory : VAHistoryDbFactory
    {
        private readonly string _connectionString;
        private readonly PgVAHistoryRepository _repository = new PgVAHistoryRepository();

        public PgVAHistoryDbFactory(string connectionString, string systemId) : base(systemId)
        {
            _connectionString = connectionString;
        }

        public override string Name => "PostgreSQL";

        protected override bool AutoCreateSchema => true;

        public override DbConnection GetDbConnection() => new NpgsqlConnection(_connectionString);

        public override IRepository GetRepository() => _repository;

        public override IInserter<Record> GetRecordInserter() => new PgInserter<Record>();

        public override IInserter<RecordTag> GetRecordTagInserter() => new PgInserter<RecordTag>();

        /// <summary>
        /// These inserters take the factory itself, so they can reach the repository and the
        /// generic row inserters.
        /// </summary>
        public override IInserter<VAHistoryRecord> GetVAHistoryInserter() => new VAHistoryInserter(this);

        public override IInserter<VAHistoryAsset> GetVAAssetInserter() => new VAAssetInserter(this);

        public override IExtendedConnection GetExtendedConnection() => new PgExtendedConnection(GetDbConnection(), this);

        protected override IDatabaseInitializer GetDatabaseInitializer(DbConnection connection)
        {
            // Lists every table the VAHistory script creates, so Clear drops all of them.
            return new PgDatabaseInitializer(connection, "VAHistory", "RecordTags", "Records", "Tags", "Channels", "DbSequences", "DbValues", "DBDETAILS");
        }
    }
}
