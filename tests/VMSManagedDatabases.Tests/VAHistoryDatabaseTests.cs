/*
 * Exercises VAHistoryDatabase end to end against a real PostgreSQL server, with a new database,
 * event recorder and VAHistoryDatabase for each test. Record builds records with a space-free
 * NormValue, a title derived from the channel and optional tag assets. Values runs a query under
 * cookie 1 and returns the Value of each hit in result order. The tests cover schema creation, the
 * system id check, storing channels and assets, each filter field, limits, lookups across
 * instances, cancelling a running query, the stored-channel summary, the self-test and background
 * cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Xunit;

namespace VMSManagedDatabases.Tests
{
    public class VAHistoryDatabaseTests : IDisposable
    {
        private static readonly Guid Camera = new Guid("00000000-0000-0000-0000-0000000000C1");
        private static readonly Guid OtherCamera = new Guid("00000000-0000-0000-0000-0000000000C2");
        private static readonly Guid RedTag = new Guid("00000000-0000-0000-0000-0000000000A1");
        private static readonly Guid BlueTag = new Guid("00000000-0000-0000-0000-0000000000A2");

        private readonly TestDatabase _database = new TestDatabase();
        private readonly EventRecorder _events = new EventRecorder();
        private readonly VAHistoryDatabase _history;
        private readonly double _now = DateTime.UtcNow.ToOADate();

        public VAHistoryDatabaseTests()
        {
            _history = new VAHistoryDatabase(_events);
        }

        public void Dispose()
        {
            _history.Terminate();
            _database.Dispose();
        }

        private void Connect(int maxDaysToKeep = 0, long maxRecordsToKeep = 0)
        {
            _history.SetConfiguration(_database.Configuration(maxDaysToKeep, maxRecordsToKeep));
            Assert.Equal("Connected", _events.Events.Last());
        }

        /// <summary>
        /// A time of 0 means _now, so records built without a time share one timestamp.
        /// ChannelTitle is "Camera " plus the last character of the channel's GUID text. RedTag
        /// gets the tag red and one color value, and any other GUID gets blue and a different
        /// value.
        /// </summary>
        private VAHistoryRecord Record(string value, Guid channel, VAHistoryRecordType type = VAHistoryRecordType.Object, double time = 0, string attributes = null, params Guid[] tags)
        {
            var record = new VAHistoryRecord
            {
                Value = value,
                NormValue = value?.Replace(" ", ""),
                Attributes = attributes,
                ChannelUid = channel,
                ChannelTitle = $"Camera {channel.ToString().Last()}",
                RecordType = (int)type,
                Time = time == 0 ? _now : time,
                X = 0.25f
            };
            record.Assets.AddRange(tags.Select(x => new VAHistoryAsset { Uid = x, Tag = x == RedTag ? "red" : "blue", Color = x == RedTag ? 0xFF0000 : 0xFF }));
            return record;
        }

        private string[] Values(VAHistoryQueryFilter filter, VAHistoryDatabase history = null)
        {
            // An Empty record type is replaced with Any so that a default filter matches every
            // type. This writes to the caller's filter.
            filter.RecordType = filter.RecordType == VAHistoryRecordType.Empty ? VAHistoryRecordType.Any : filter.RecordType;
            return (history ?? _history).GetRecords(1, filter, out _).Select(x => x.Value).ToArray();
        }

        [Fact]
        public void SetConfiguration_EmptyDatabase_GetsItsSchemaAndConnects()
        {
            Connect();

            var channels = _history.GetStoredChannels();
            Assert.Equal(new[] { "Connected" }, _events.Events);
            Assert.Empty(channels.ChannelInfos);
            Assert.NotEqual(Guid.Empty, channels.InstanceUid);
        }

        [Fact]
        public void SetConfiguration_DatabaseOfAnotherSystem_ReportsSystemIdMismatch()
        {
            Connect();

            var other = new VAHistoryDatabase(_events);
            // The first Connect stamped the database with TestDatabase.SystemId, so a second
            // instance with a different id is refused.
            other.SetConfiguration(_database.Configuration(systemId: "another system"));

            Assert.Equal("Disconnected: System Id mismatch.", _events.Events.Last());
        }

        [Fact]
        public void InsertRecords_StoresRecordsWithTheirChannelsAndAssets()
        {
            Connect();

            _history.InsertRecords(new List<VAHistoryRecord>
            {
                Record("AB 123", Camera, VAHistoryRecordType.Clip, _now, "car red", RedTag, BlueTag),
                Record("CD 456", OtherCamera, VAHistoryRecordType.Object, _now + 0.1)
            });

            // The record at _now comes back before the one at _now + 0.1.
            var records = _history.GetRecords(1, new VAHistoryQueryFilter { RecordType = VAHistoryRecordType.Any }, out _);
            Assert.Equal(2, records.Count);
            var first = records[0];
            Assert.Equal(("AB 123", "AB123", "car red", 0.25f), (first.Value, first.NormValue, first.Attributes, first.X));
            Assert.Equal((Camera, "Camera 1", (int)VAHistoryRecordType.Clip), (first.ChannelUid, first.ChannelTitle, first.RecordType));
            // Ordering by Tag == "blue" puts the red asset first, since false sorts before true.
            Assert.Equal(new[] { (RedTag, "red", 0xFF0000), (BlueTag, "blue", 0xFF) }, first.Assets.OrderBy(x => x.Tag == "blue").Select(x => (x.Uid, x.Tag, x.Color)));
            // VAHistoryRecord_Id on each asset is the id that InsertRecords reserved for its
            // record.
            Assert.All(first.Assets, x => Assert.Equal(first.Id, x.VAHistoryRecord_Id));
            Assert.Equal((OtherCamera, 0), (records[1].ChannelUid, records[1].Assets.Count));
            // Each distinct channel and tag is stored once.
            Assert.Equal(2, _database.Count("Channels"));
            Assert.Equal(2, _database.Count("Tags"));
        }

        [Fact]
        public void GetRecords_NamesTimesAndAttributesTakeEffect()
        {
            Connect();
            _history.InsertRecords(new List<VAHistoryRecord>
            {
                Record("AB 123", Camera, time: _now + 0.1, attributes: "car red"),
                Record("XAB 12", Camera, time: _now + 0.2, attributes: "truck,red"),
                Record("AC 123", Camera, time: _now + 0.3, attributes: "car blue")
            });

            // A plain name matches anywhere in Value regardless of case, so "ab" finds XAB 12.
            Assert.Equal(new[] { "AB 123", "XAB 12" }, Values(new VAHistoryQueryFilter { Name = "ab" }));
            // With a wildcard the pattern spans the whole value, so AB* leaves out XAB 12.
            Assert.Equal(new[] { "AB 123" }, Values(new VAHistoryQueryFilter { Name = "AB*" }));
            // NameNorm is matched against the space-free value, where ? stands for exactly one
            // character.
            Assert.Equal(new[] { "AB 123", "AC 123" }, Values(new VAHistoryQueryFilter { NameNorm = "A?123" }));
            Assert.Equal(new[] { "XAB 12", "AC 123" }, Values(new VAHistoryQueryFilter { From = _now + 0.15 }));
            // From and Till split the records at _now + 0.15.
            Assert.Equal(new[] { "AB 123" }, Values(new VAHistoryQueryFilter { Till = _now + 0.15 }));
            // Words separated by a space or a comma match records carrying any of them. Words
            // joined by + must all be present, so car+red leaves out "car blue".
            Assert.Equal(new[] { "XAB 12", "AC 123" }, Values(new VAHistoryQueryFilter { Attributes = "truck blue" }));
            Assert.Equal(new[] { "AB 123", "XAB 12" }, Values(new VAHistoryQueryFilter { Attributes = "red,truck" }));
            Assert.Equal(new[] { "AB 123" }, Values(new VAHistoryQueryFilter { Attributes = "car+red" }));
        }

        [Fact]
        public void GetRecords_ChannelsResolveWithTheirRecordType()
        {
            Connect();
            _history.InsertRecords(new List<VAHistoryRecord>
            {
                Record("clip", Camera, VAHistoryRecordType.Clip, _now + 0.1),
                Record("object", Camera, VAHistoryRecordType.Object, _now + 0.2),
                Record("other", OtherCamera, VAHistoryRecordType.Clip, _now + 0.3)
            });

            Assert.Equal(new[] { "clip", "object" }, Values(new VAHistoryQueryFilter { Channels = new[] { Camera } }));
            // Channel and record type combine, and an unknown channel yields nothing rather than
            // lifting the channel filter.
            Assert.Equal(new[] { "object" }, Values(new VAHistoryQueryFilter { Channels = new[] { Camera }, RecordType = VAHistoryRecordType.Object }));
            Assert.Equal(new[] { "clip", "other" }, Values(new VAHistoryQueryFilter { RecordType = VAHistoryRecordType.Clip }));
            Assert.Empty(Values(new VAHistoryQueryFilter { Channels = new[] { Guid.NewGuid() } }));
        }

        [Fact]
        public void GetRecords_TagsSelectTheRecordsThatCarryThem()
        {
            Connect();
            _history.InsertRecords(new List<VAHistoryRecord>
            {
                Record("red", Camera, time: _now + 0.1, tags: RedTag),
                Record("both", Camera, time: _now + 0.2, tags: new[] { RedTag, BlueTag }),
                Record("none", Camera, time: _now + 0.3)
            });

            // A record carrying several tags matches a filter on any one of them.
            Assert.Equal(new[] { "red", "both" }, Values(new VAHistoryQueryFilter { Tags = new[] { RedTag } }));
            Assert.Equal(new[] { "both" }, Values(new VAHistoryQueryFilter { Tags = new[] { BlueTag } }));
            Assert.Empty(Values(new VAHistoryQueryFilter { Tags = new[] { Guid.NewGuid() } }));
        }

        [Fact]
        public void GetRecords_ReturnsAtMostLimitAndLeavesTheCallersFilterAlone()
        {
            Connect();
            _history.InsertRecords(Enumerable.Range(1, 3).Select(i => Record($"AB {i}", Camera, time: _now + i * 0.01)).ToList());

            var filter = new VAHistoryQueryFilter { Name = "AB", Limit = 2, RecordType = VAHistoryRecordType.Any };
            var limited = _history.GetRecords(1, filter, out var exceeded);
            // The same filter object is reused. GetRecords works on a clone, so neither the Limit
            // bump nor the repository's rewrite reaches it, as the Name check at the end confirms.
            filter.Limit = 3;
            var exact = _history.GetRecords(1, filter, out var exactExceeded);

            Assert.Equal(new[] { "AB 1", "AB 2" }, limited.Select(x => x.Value));
            Assert.True(exceeded);
            Assert.Equal(3, exact.Count);
            Assert.False(exactExceeded);
            Assert.Equal("AB", filter.Name);
        }

        [Fact]
        public void GetRecords_FindsChannelsAndTagsInsertedThroughAnotherInstance()
        {
            Connect();
            // This lookup happens before Camera exists, so the later query checks that _history
            // still resolves a channel and a tag added by another instance in the meantime.
            Assert.Empty(Values(new VAHistoryQueryFilter { Channels = new[] { Camera } }));

            var other = new VAHistoryDatabase(new EventRecorder());
            other.SetConfiguration(_database.Configuration());
            other.InsertRecords(new List<VAHistoryRecord> { Record("AB 1", Camera, tags: RedTag) });
            other.Terminate();

            Assert.Equal(new[] { "AB 1" }, Values(new VAHistoryQueryFilter { Channels = new[] { Camera }, Tags = new[] { RedTag } }));
        }

        [Fact]
        public void CancelGetRecordsRequest_AbortsTheRunningQuery()
        {
            Connect();
            _history.InsertRecords(new List<VAHistoryRecord> { Record("AB 1", Camera) });

            using (var locker = new NpgsqlConnection(_database.ConnectionString))
            {
                locker.Open();
                using (var transaction = locker.BeginTransaction())
                {
                    // The open transaction holds an exclusive lock on Records, so the query
                    // started below blocks until it is cancelled.
                    new NpgsqlCommand("LOCK TABLE Records IN ACCESS EXCLUSIVE MODE;", locker, transaction).ExecuteNonQuery();

                    var request = Task.Run(() => _history.GetRecords(7, new VAHistoryQueryFilter { RecordType = VAHistoryRecordType.Any }, out _));
                    // A session waiting on a lock in this database shows that the query is running
                    // and that its connection is registered under cookie 7.
                    TestDatabase.WaitFor(() => _database.Count("pg_stat_activity WHERE wait_event_type = 'Lock' AND datname = current_database()") > 0);

                    Assert.False(_history.CancelGetRecordsRequest(8));
                    Assert.True(_history.CancelGetRecordsRequest(7));
                    // Wait wraps the server's cancellation error in an AggregateException, which
                    // is why the inner message is checked.
                    var error = Assert.ThrowsAny<Exception>(() => request.Wait(TimeSpan.FromSeconds(10)));
                    Assert.Contains("canceling statement", error.InnerException?.Message ?? error.Message);
                }
            }

            // Leaving the using blocks rolls back the lock. The finished request has been removed
            // from the registry, so cancelling it again gives false.
            Assert.False(_history.CancelGetRecordsRequest(7));
        }

        [Fact]
        public void GetStoredChannels_MergesTheRecordTypesOfAChannel()
        {
            Connect();
            _history.InsertRecords(new List<VAHistoryRecord>
            {
                Record("clip", Camera, VAHistoryRecordType.Clip),
                Record("object", Camera, VAHistoryRecordType.Object),
                Record("other", OtherCamera, VAHistoryRecordType.Object)
            });

            var channels = _history.GetStoredChannels().ChannelInfos.ToDictionary(x => x.ChannelGuid, x => x.RecordTypes);

            Assert.Equal(2, channels.Count);
            // Camera holds a clip and an object, and its record types are reported together as
            // Any.
            Assert.Equal(VAHistoryRecordType.Any, channels[Camera]);
            Assert.Equal(VAHistoryRecordType.Object, channels[OtherCamera]);
        }

        [Fact]
        public void TestConfiguration_ReturnsTheSelfTestLinesOrTheConnectionError()
        {
            Connect();

            var lines = _history.TestConfiguration(_database.Settings()).Split(Environment.NewLine);
            var failure = _history.TestConfiguration(_database.Settings().Replace(_database.Name, _database.Name + "_missing"));

            Assert.Equal(new[] { "GetDbDetails - Succeeded", "System Id check - Succeeded", "InsertVAHistory - Succeeded", "GetVAHistoryRecords - Succeeded" }, lines);
            Assert.Contains("does not exist", failure);
            // The self-test's inserted record does not remain in Records.
            Assert.Equal(0, _database.Count("Records"));
        }

        [Fact]
        public void Cleanup_RemovesOldRecordsWithTheChannelsAndTagsLeftWithoutThem()
        {
            Connect();
            _history.InsertRecords(new List<VAHistoryRecord>
            {
                Record("old", OtherCamera, time: _now - 10, tags: BlueTag),
                Record("new", Camera, tags: RedTag)
            });

            Connect(maxDaysToKeep: 5);

            // Waiting on the Tags count covers more than the record itself: the old record's
            // BlueTag and its channel OtherCamera, used by nothing else, are removed too.
            TestDatabase.WaitFor(() => _database.Count("Tags") == 1);
            Assert.Equal(new[] { "new" }, Values(new VAHistoryQueryFilter()));
            Assert.Equal(Camera, _history.GetStoredChannels().ChannelInfos.Single().ChannelGuid);
            Assert.Equal(1, _database.Count("Tags"));
            // One link row remains, between the new record and RedTag.
            Assert.Equal(1, _database.Count("RecordTags"));
        }

        [Fact]
        public void Cleanup_KeepsAtMostMaxRecords()
        {
            Connect();
            _history.InsertRecords(Enumerable.Range(1, 3).Select(i => Record($"AB {i}", Camera)).ToList());

            Connect(maxRecordsToKeep: 3);
            // Nothing should change at a limit equal to the count, so a fixed pause stands in for
            // a condition to wait on.
            Thread.Sleep(500);
            Assert.Equal(3, _database.Count("Records"));

            Connect(maxRecordsToKeep: 2);
            TestDatabase.WaitFor(() => _database.Count("Records") <= 2);
            Assert.True(_database.Count("Records") <= 2);
        }
    }
}
