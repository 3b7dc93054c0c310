/*
 * Stores records in two steps: the distinct (ChannelUid, RecordType) pairs go through
 * ProcessChannels, which inserts new Channels rows and fetches the ids of existing ones, then each
 * record is written as a Records row that points at its channel id. Record Ids are taken from the
 * items as given; this class assigns none.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace VMSManagedDatabases.Data
{
    /// <summary>
    /// Stores <see cref="VAHistoryRecord"/>s as Channels and Records rows
    /// </summary>
    public class VAHistoryInserter : IInserter<VAHistoryRecord>
    {
        private readonly VAHistoryDbFactory _factory;

        public VAHistoryInserter(VAHistoryDbFactory factory)
        {
            _factory = factory;
        }

        public int Insert(IEnumerable<VAHistoryRecord> items, IDbConnection connection, IDbTransaction transaction = null)
        {
            var records = items.ToList();

            var channels = new Dictionary<Tuple<Guid, int>, Channel>();
            foreach (var record in records)
            {
                // For a repeated pair the first title wins; the same ChannelUid with two different
                // RecordTypes gives two Channels rows.
                channels.TryAdd(Tuple.Create(record.ChannelUid, record.RecordType),
                    new Channel { ChannelUid = record.ChannelUid, ChannelTitle = record.ChannelTitle, RecordType = record.RecordType });
            }

            channels = _factory.GetVAHistoryRepository().ProcessChannels((DbConnection)connection, (DbTransaction)transaction, channels);

            // Select is lazy, so the channel ids are looked up while the record inserter
            // enumerates; the count comes from that inserter.
            return _factory.GetRecordInserter().Insert(records.Select(x => new Record
            {
                Id = x.Id,
                Value = x.Value,
                NormValue = x.NormValue,
                Attributes = x.Attributes,
                Time = x.Time,
                X = x.X,
                Y = x.Y,
                W = x.W,
                H = x.H,
                ChannelId = channels[Tuple.Create(x.ChannelUid, x.RecordType)].Id
            }), connection, transaction);
        }
    }
}
