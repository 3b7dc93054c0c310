/*
 * Entity inserter bound to the Npgsql provider, with default options set before Initialize runs.
 */
using System.Data.Common;
using Npgsql;

namespace VMSManagedDatabases.Data
{
    public class PgInserter<T> : EntityInserter<T>
    {
        public PgInserter()
        {
            DatabaseOptions = DatabaseOptions.GetDefault();
            Initialize();
        }

        protected override DbProviderFactory GetDbProviderFactory()
        {
            return NpgsqlFactory.Instance;
        }
    }
}
