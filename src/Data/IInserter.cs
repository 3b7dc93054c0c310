/*
 * Untyped marker plus a generic form that inserts a batch of T over a connection.
 */
using System.Collections.Generic;
using System.Data;

namespace VMSManagedDatabases.Data
{
    public interface IInserter
    {
    }

    public interface IInserter<T> : IInserter
    {
        int Insert(IEnumerable<T> items, IDbConnection connection, IDbTransaction transaction = null);
    }
}
