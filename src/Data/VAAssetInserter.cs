/*
 * Stores record assets in two steps: the distinct tags are inserted or looked up through
 * ProcessTags to get their row ids, then one RecordTags link per asset is written by the generic
 * inserter, on the caller's connection and transaction. Each asset must already carry the id of
 * its record in VAHistoryRecord_Id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace VMSManagedDatabases.Data
{
    /// <summary>
    /// Stores <see cref="VAHistoryAsset"/>s as Tags and RecordTags rows
    /// </summary>
    public class VAAssetInserter : IInserter<VAHistoryAsset>
    {
        private readonly VAHistoryDbFactory _factory;

        public VAAssetInserter(VAHistoryDbFactory factory)
        {
            _factory = factory;
        }

        public int Insert(IEnumerable<VAHistoryAsset> items, IDbConnection connection, IDbTransaction transaction = null)
        {
            var assets = items.ToList();

            var tags = new Dictionary<Guid, Tag>();
            foreach (var asset in assets)
            {
                // For a repeated Uid, TryAdd keeps the first title and color and ignores the later
                // ones.
                tags.TryAdd(asset.Uid, new Tag { TagUid = asset.Uid, TagTitle = asset.Tag, Color = asset.Color });
            }

            tags = _factory.GetVAHistoryRepository().ProcessTags((DbConnection)connection, (DbTransaction)transaction, tags);

            // Two assets with the same Uid on one record give two links.
            return _factory.GetRecordTagInserter().Insert(assets.Select(x => new RecordTag
            {
                RecordId = x.VAHistoryRecord_Id,
                TagId = tags[x.Uid].Id
            }), connection, transaction);
        }
    }
}
