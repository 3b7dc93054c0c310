/*
 * Creates or removes a database's schema over an open connection supplied by a factory. Create
 * runs the embedded SQL script and the starting rows in one transaction, and Clear drops the
 * listed tables. The type of factory passed to Create decides the starting rows: a DBDETAILS row
 * for both databases, and for VA history also the DbValues entries and the DbSequences counter.
 */
using System;
using System.Data.Common;
using System.IO;
using Dapper;

namespace VMSManagedDatabases.Data
{
    /// <summary>
    /// Creates a database's tables from the schema script shipped with the library, and drops them
    /// </summary>
    public class PgDatabaseInitializer : IDatabaseInitializer
    {
        private readonly DbConnection _connection;
        private readonly string _schemaName;
        private readonly string[] _tables;

        /// <param name="connection">an open connection</param>
        /// <param name="schemaName">name of the script Data/Sql/{schemaName}.sql</param>
        /// <param name="tables">tables the script creates</param>
        public PgDatabaseInitializer(DbConnection connection, string schemaName, params string[] tables)
        {
            _connection = connection;
            _schemaName = schemaName;
            _tables = tables;
        }

        public void Clear()
        {
            // IF EXISTS lets this succeed on a database where some tables are missing; CASCADE
            // also drops objects that depend on them, such as foreign keys.
            _connection.Execute($"DROP TABLE IF EXISTS {string.Join(", ", _tables)} CASCADE;");
        }

        public void Create(IDbFactory df)
        {
            // PostgreSQL runs DDL inside transactions, so a failure in the script or the seed rows
            // leaves no partial schema behind.
            using (var transaction = _connection.BeginTransaction(df.GetUpdateIsolationLevel()))
            {
                _connection.Execute(ReadScript(), null, transaction);

                const string detailsSql = "INSERT INTO DBDETAILS (DbId, DbVersion) VALUES (@DbId, @DbVersion);";
                // Any other factory type gets only the script, with no starting rows.
                switch (df)
                {
                    case AuditDbFactory audit:
                        _connection.Execute(detailsSql, new DbDetails { DbId = audit.DbId, DbVersion = audit.RequiredVersion }, transaction);
                        break;
                    case VAHistoryDbFactory va:
                        _connection.Execute(detailsSql, new DbDetails { DbId = va.DbId, DbVersion = va.RequiredVersion }, transaction);
                        // Dapper runs this INSERT once for each array element; InstanceUid and
                        // MaintenanceId get fresh random GUIDs, SystemId comes from the factory.
                        _connection.Execute("INSERT INTO DbValues (Field, TextValue) VALUES (@Field, @TextValue);", new[]
                        {
                            new DbValueRecord { Field = nameof(DbValueRecord.FieldNames.SystemId), TextValue = va.SystemId },
                            new DbValueRecord { Field = nameof(DbValueRecord.FieldNames.InstanceUid), TextValue = Guid.NewGuid().ToString() },
                            new DbValueRecord { Field = nameof(DbValueRecord.FieldNames.MaintenanceId), TextValue = Guid.NewGuid().ToString() }
                        }, transaction);
                        // The record id counter starts at 0, so the first ReserveIdentifiers call
                        // hands out id 1.
                        _connection.Execute("INSERT INTO DbSequences (Name, LastId) VALUES (@Name, 0);", new { Name = VAHistoryRepository.DbTableNames.Records }, transaction);
                        break;
                }

                transaction.Commit();
            }
        }

        private string ReadScript()
        {
            using (var stream = GetType().Assembly.GetManifestResourceStream($"VMSManagedDatabases.Data.Sql.{_schemaName}.sql"))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
