/*
 * PostgreSQL queries for the VA history database. Channels and tags are cached per repository and
 * reloaded only when the MaintenanceId stored in DbValues differs from the cached one; a write
 * that adds a channel or tag stores a new MaintenanceId, so every instance reloads on its next
 * query. GetVAHistoryRecords builds a WHERE clause from the filter, reads the records joined with
 * their channel, then loads the tags of all returned records in one second query. Record ids come
 * in blocks from a counter row in DbSequences.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using Dapper;

namespace VMSManagedDatabases.Data
{
    public class PgVAHistoryRepository : VAHistoryRepository
    {
        /// <summary>
        /// Guards the three cache fields, since the factory hands out one repository instance to
        /// all callers.
        /// </summary>
        private readonly object _cacheLock = new object();
        private string _maintenanceId;
        /// <summary>
        /// Keyed by (ChannelUid, RecordType), the same pair that is the conflict target when
        /// channels are inserted.
        /// </summary>
        private Dictionary<Tuple<Guid, int>, Channel> _channels;
        private Dictionary<Guid, Tag> _tags;

        public override IList<VAHistoryRecord> GetVAHistoryRecords(VAHistoryQueryFilter filter, DbConnection connection, DbTransaction txn = null)
        {
            Logger.Trace("");

            ExpandoObject param;
            lock (_cacheLock)
            {
                // Refreshing the cache and preparing the filter share one lock, so the filter is
                // prepared against a matching pair of dictionaries.
                LoadCache(connection, txn);
                param = PrepareFilter(ref filter, _channels, _tags);
            }

            var conditions = new List<string>();
            // A From or Till of 0 or less means no bound; From is inclusive and Till exclusive.
            // Example: From 45000.0 and Till 45001.0 cover exactly one day of OA dates.
            if (filter.From > 0)
                conditions.Add("r.Time>=@From");
            if (filter.Till > 0)
                conditions.Add("r.Time<@Till");
            if (filter.Name != null)
                conditions.Add("r.Value ILIKE @Name");
            if (filter.NameNorm != null)
                conditions.Add("r.NormValue ILIKE @NameNorm");
            if (filter.HasAttributes)
            {
                var join = filter.AttributesMode == VAHistoryQueryFilter.AttrMode.And ? " AND " : " OR ";
                // One parameter per attribute, named AttributesList_0, AttributesList_1 and so on.
                // Example: two attributes in And mode give (r.Attributes ILIKE @AttributesList_0
                // AND r.Attributes ILIKE @AttributesList_1).
                conditions.Add($"({string.Join(join, filter.AttributesList.Select((x, i) => $"r.Attributes ILIKE @{nameof(filter.AttributesList)}_{i}"))})");
            }
            // r.ChannelId holds Channels row ids, so the channel Guids are matched through
            // ChannelList from param.
            if (filter.Channels?.Length > 0)
                conditions.Add("r.ChannelId = ANY(@ChannelList)");
            // EXISTS keeps a single result row per record even when several of its tags match,
            // which a join would not.
            if (filter.Tags?.Length > 0)
                conditions.Add("EXISTS (SELECT 1 FROM RecordTags rt WHERE rt.RecordId = r.Id AND rt.TagId = ANY(@TagList))");
            // RecordType belongs to the channel, so it is tested on the joined Channels row.
            if (filter.RecordType != VAHistoryRecordType.Any)
                conditions.Add("c.RecordType=@RecordType");

            // With no conditions, where is null and no WHERE clause is added.
            var where = conditions.Any() ? $" WHERE {string.Join(" AND ", conditions)}" : null;
            // Rows are sorted by time ascending, so with Limit > 0 the earliest matches are
            // returned.
            var sql = GetSelectSql("r.Id, r.Value, r.NormValue, r.Attributes, r.Time, r.X, r.Y, r.W, r.H, c.ChannelUid, c.ChannelTitle, c.RecordType",
                "Records r JOIN Channels c ON c.Id = r.ChannelId", where, " ORDER BY r.Time", filter.Limit > 0 ? "LIMIT @Limit" : null);

            var records = connection.Query<VAHistoryRecord>(sql, param, txn).ToList();
            // An empty result returns at once, without the tag query.
            if (!records.Any())
                return records;

            var byId = records.ToDictionary(x => x.Id);
            // The aliases map the columns to VAHistoryAsset properties; VAHistoryRecord_Id tells
            // which record each tag belongs to.
            const string assetsSql = "SELECT rt.RecordId AS VAHistoryRecord_Id, t.TagTitle AS Tag, t.Color, t.TagUid AS Uid FROM RecordTags rt JOIN Tags t ON t.Id = rt.TagId WHERE rt.RecordId = ANY(@Ids)";
            foreach (var asset in connection.Query<VAHistoryAsset>(assetsSql, new { Ids = byId.Keys.ToArray() }, txn))
            {
                // Each tag is added to the Assets of the record it is linked to.
                byId[asset.VAHistoryRecord_Id].Assets.Add(asset);
            }

            return records;
        }

        /// <summary>
        /// Returns the first of amount new consecutive record ids
        /// </summary>
        public override long ReserveIdentifiers(DbConnection connection, DbTransaction transaction, long amount)
        {
            // RETURNING gives the new LastId minus the amount plus one, the first reserved id.
            // Example: LastId 100 and Amount 5 set LastId to 105 and return 101, reserving 101 to
            // 105. The row update also blocks concurrent reservations until this transaction ends.
            const string sql = "UPDATE DbSequences SET LastId = LastId + @Amount WHERE Name = @Name RETURNING LastId - @Amount + 1;";
            return connection.ExecuteScalar<long>(sql, new { Amount = amount, Name = DbTableNames.Records }, transaction);
        }

        /// <summary>
        /// A new MaintenanceId tells every instance to reload its channels and tags
        /// </summary>
        public override bool UpdateMaintenanceId(DbConnection connection, DbTransaction transaction)
        {
            // True only when SetDbValue reports exactly one changed row.
            return SetDbValue(connection, transaction, nameof(DbValueRecord.FieldNames.MaintenanceId), Guid.NewGuid().ToString()) == 1;
        }

        public override Dictionary<Tuple<Guid, int>, Channel> ProcessChannels(DbConnection connection, DbTransaction transaction, Dictionary<Tuple<Guid, int>, Channel> channels)
        {
            // The conflict target is (ChannelUid, RecordType); an existing channel keeps its
            // stored title.
            InsertMissing(connection, transaction, channels.Values,
                "INSERT INTO Channels (ChannelTitle, ChannelUid, RecordType) VALUES (@ChannelTitle, @ChannelUid, @RecordType) ON CONFLICT (ChannelUid, RecordType) DO NOTHING RETURNING Id;",
                "SELECT Id FROM Channels WHERE ChannelUid = @ChannelUid AND RecordType = @RecordType;",
                (channel, id) => channel.Id = id);
            return channels;
        }

        public override Dictionary<Guid, Tag> ProcessTags(DbConnection connection, DbTransaction transaction, Dictionary<Guid, Tag> tags)
        {
            // The conflict target is TagUid; an existing tag keeps its stored title and color.
            InsertMissing(connection, transaction, tags.Values,
                "INSERT INTO Tags (TagUid, TagTitle, Color) VALUES (@TagUid, @TagTitle, @Color) ON CONFLICT (TagUid) DO NOTHING RETURNING Id;",
                "SELECT Id FROM Tags WHERE TagUid = @TagUid;",
                (tag, id) => tag.Id = id);
            return tags;
        }

        /// <summary>
        /// Inserts the rows that are not stored yet and sets the ids of all; when any was new, other instances are told to reload
        /// </summary>
        private void InsertMissing<T>(DbConnection connection, DbTransaction transaction, IEnumerable<T> rows, string insertSql, string selectSql, Action<T, long> setId)
        {
            var inserted = false;
            foreach (var row in rows)
            {
                // With ON CONFLICT DO NOTHING, RETURNING gives no row for an entry that already
                // exists, so id is null and the select fetches the stored Id. Example: a new tag
                // returns its new id, say 7; a known tag returns null and the select finds its id.
                var id = connection.QuerySingleOrDefault<long?>(insertSql, row, transaction);
                inserted |= id.HasValue;
                setId(row, id ?? connection.QuerySingle<long>(selectSql, row, transaction));
            }

            // Only a real insert changes MaintenanceId; being in the same transaction, other
            // instances see the new value only after commit.
            if (inserted)
                UpdateMaintenanceId(connection, transaction);
        }

        /// <summary>
        /// Reloads the cached channels and tags when the MaintenanceId has changed
        /// </summary>
        private void LoadCache(DbConnection connection, DbTransaction transaction)
        {
            var maintenanceId = GetDbValue(connection, transaction, nameof(DbValueRecord.FieldNames.MaintenanceId));
            // On the first call _maintenanceId is null, so the cache is loaded.
            if (maintenanceId == _maintenanceId)
                return;

            // ToDictionary throws on duplicate keys; the ON CONFLICT targets need unique indexes
            // on these columns, so no two rows share a key.
            _channels = connection.Query<Channel>("SELECT * FROM Channels;", null, transaction).ToDictionary(x => Tuple.Create(x.ChannelUid, x.RecordType));
            _tags = connection.Query<Tag>("SELECT * FROM Tags;", null, transaction).ToDictionary(x => x.TagUid);
            // Set last, so a failed load keeps the old id and the next call tries again.
            _maintenanceId = maintenanceId;
        }
    }
}
