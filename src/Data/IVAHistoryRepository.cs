/*
 * Contract for VA history storage: filtered record queries, identifier reservation, stored-channel
 * listing, getting and setting the system id, bounded cleanup, and building tag and channel lookup
 * maps.
 */
using System.Collections.Generic;
using System.Data.Common;

namespace VMSManagedDatabases.Data
{
    public interface IVAHistoryRepository : IRepository
    {
        IList<VAHistoryRecord> GetVAHistoryRecords(VAHistoryQueryFilter filter, DbConnection connection, DbTransaction txn = null);
        long ReserveIdentifiers(DbConnection connection, DbTransaction txn, long amount);

        VAStoredChannelsResponse GetStoredChannels(DbConnection connection, DbTransaction transaction);
        string GetSystemId(DbConnection connection, DbTransaction transaction = null);

        int SetSystemId(DbConnection connection, DbTransaction transaction, string systemId);

        void Cleanup(int maxDays, long maxRecords, ISession session);

        /// <summary>
        /// Tags are keyed by Guid and channels by a (Guid, int) pair; each of these two methods
        /// takes and returns a map with the same key type.
        /// </summary>
        Dictionary<System.Guid, Tag> ProcessTags(DbConnection connection, DbTransaction transaction, Dictionary<System.Guid, Tag> tags);
        Dictionary<System.Tuple<System.Guid, int>, Channel> ProcessChannels(DbConnection connection, DbTransaction transaction, Dictionary<System.Tuple<System.Guid, int>, Channel> channels);
    }
}
