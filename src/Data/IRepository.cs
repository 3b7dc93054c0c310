/*
 * Base repository contract: every repository reports database details over a given connection.
 */
using System.Collections.Generic;
using System.Data.Common;

namespace VMSManagedDatabases.Data
{
    public interface IRepository
    {
        IList<DbDetails> GetDbDetails(DbConnection connection, DbTransaction transaction = null);
    }
}
