/*
 * Exercises AuditDatabase end to end against a real PostgreSQL server. xUnit builds a new instance
 * of the class for each test, so every test gets its own empty database, event recorder and
 * AuditDatabase. Dispose terminates the AuditDatabase before dropping the database. _now is an OLE
 * Automation date counted in days, so offsets such as +0.1 or -10 are fractions or multiples of a
 * day. Calling Connect again on the same instance applies new retention settings, which is how the
 * cleanup tests start background removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace VMSManagedDatabases.Tests
{
    public class AuditDatabaseTests : IDisposable
    {
        private readonly TestDatabase _database = new TestDatabase();
        private readonly EventRecorder _events = new EventRecorder();
        private readonly AuditDatabase _audit;
        private readonly double _now = DateTime.UtcNow.ToOADate();

        public AuditDatabaseTests()
        {
            _audit = new AuditDatabase(_events);
        }

        public void Dispose()
        {
            _audit.Terminate();
            _database.Dispose();
        }

        /// <summary>
        /// This asserts that the latest event is Connected, so SetConfiguration must have reported
        /// its outcome by the time it returns.
        /// </summary>
        private void Connect(int maxDaysToKeep = 0, long maxRecordsToKeep = 0)
        {
            _audit.SetConfiguration(_database.Configuration(maxDaysToKeep, maxRecordsToKeep));
            Assert.Equal("Connected", _events.Events.Last());
        }

        /// <summary>
        /// A null setup leaves the filter empty, which the tests use to read back every record.
        /// </summary>
        private List<AuditRecord> Query(Action<AuditRecordFilter> setup = null)
        {
            var filter = new AuditRecordFilter();
            setup?.Invoke(filter);
            return _audit.GetRecords(filter, out _);
        }

        [Fact]
        public void SetConfiguration_EmptyDatabase_GetsItsSchemaAndConnects()
        {
            Connect();

            Assert.Equal(new[] { "Connected" }, _events.Events);
            Assert.Equal(1, _database.Count("DBDETAILS"));
            // A freshly created schema holds one DBDETAILS row and a sync position with RefId 0.
            Assert.Equal(0, _audit.GetLastSyncInfo().RefId);
        }

        [Fact]
        public void SetConfiguration_WrongPasswordOrDisabled_ReportsDisconnected()
        {
            var config = _database.Configuration();
            // Appending text after Password= makes the password wrong without removing it. The
            // first event is then the connection failure text, which mentions the password.
            config.ConfigurationData = config.ConfigurationData.Replace("Password=", "Password=wrong");
            _audit.SetConfiguration(config);

            config = _database.Configuration();
            config.IsEnabled = false;
            _audit.SetConfiguration(config);

            Assert.Equal(2, _events.Events.Count);
            Assert.Contains("password", _events.Events[0]);
            Assert.StartsWith("Disconnected: ", _events.Events[1]);
            // With no connection ever made, reading sync info throws InvalidOperationException
            // instead of returning defaults.
            Assert.Throws<InvalidOperationException>(() => _audit.GetLastSyncInfo());
        }

        [Fact]
        public void InsertRecords_StoresRowsAndTheLastSyncInfo()
        {
            Connect();

            // The records go in out of Id order. The one with Id 12 is both listed first and has
            // the latest Time, and the sync info reports it.
            _audit.InsertRecords(new List<AuditRecord>
            {
                new AuditRecord { Id = 12, Time = _now + 0.2, Text1 = "шšīы", UserName = "operator", ResourceTitle1 = "Camera" },
                new AuditRecord { Id = 11, Time = _now + 0.1, Class = 3, Event = 7 }
            });

            var syncInfo = _audit.GetLastSyncInfo();
            Assert.Equal(12, syncInfo.RefId);
            Assert.Equal(_now + 0.2, syncInfo.Time, 9);

            var records = Query();
            // Results come back in ascending Id order, and the unset Class of record 12 reads back
            // as 0.
            Assert.Equal(new long[] { 11, 12 }, records.Select(x => x.Id));
            Assert.Equal(new[] { 3, 0 }, records.Select(x => x.Class));
            Assert.Equal("шšīы", records[1].Text1);
            Assert.Equal("Camera", records[1].ResourceTitle1);
        }

        [Fact]
        public void GetRecords_EveryFilterFieldTakesEffect()
        {
            Connect();
            _audit.InsertRecords(new List<AuditRecord>
            {
                new AuditRecord { Id = 1, Time = _now + 1, Class = 1, Subclass = 10, Event = 100, ServerId = 1, UserId = 5, ResourceId1 = 42 },
                new AuditRecord { Id = 2, Time = _now + 2, Class = 2, Subclass = 20, Event = 200, ServerId = 2, UserId = 6, ResourceId2 = 42 },
                new AuditRecord { Id = 3, Time = _now + 3, Class = 2, Subclass = 30, Event = 300, ServerId = 2, UserId = 7, ResourceId1 = 43 }
            });

            long[] Ids(Action<AuditRecordFilter> setup) => Query(setup).Select(x => x.Id).ToArray();

            Assert.Equal(new long[] { 1, 2, 3 }, Ids(null));
            // Since includes a record at exactly its time, while Till at _now + 3 leaves out
            // record 3, whose Time is that same value.
            Assert.Equal(new long[] { 2, 3 }, Ids(f => f.Since = _now + 2));
            Assert.Equal(new long[] { 1, 2 }, Ids(f => f.Till = _now + 3));
            Assert.Equal(new long[] { 2, 3 }, Ids(f => f.Classes.Add(2)));
            Assert.Equal(new long[] { 1, 3 }, Ids(f => f.Subclasses.AddRange(new[] { 10, 30 })));
            Assert.Equal(new long[] { 2 }, Ids(f => f.Events.Add(200)));
            Assert.Equal(new long[] { 1 }, Ids(f => f.Servers.Add(1)));
            Assert.Equal(new long[] { 3 }, Ids(f => f.Users.Add(7)));
            // Resource 42 is matched whether it sits in ResourceId1 or in ResourceId2.
            Assert.Equal(new long[] { 1, 2 }, Ids(f => f.Resources.Add(42)));
            Assert.Equal(new long[] { 2, 3 }, Ids(f => f.MinId = 2));
            Assert.Equal(new long[] { 3, 2, 1 }, Ids(f => f.Orders.Add(AuditRecordFilter.Order.TimeDesc)));
            // Fields combine with AND: class 2 together with user 6 leaves only record 2.
            Assert.Equal(new long[] { 2 }, Ids(f => { f.Classes.Add(2); f.Users.Add(6); }));
        }

        [Fact]
        public void GetRecords_ReturnsAtMostLimitAndSaysWhetherMoreMatched()
        {
            Connect();
            _audit.InsertRecords(Enumerable.Range(1, 3).Select(i => new AuditRecord { Id = i, Time = _now + i }).ToList());

            var limited = _audit.GetRecords(new AuditRecordFilter { Limit = 2 }, out var exceeded);
            var exact = _audit.GetRecords(new AuditRecordFilter { Limit = 3 }, out var exactExceeded);
            // Limit 0 means no limit, and a limit equal to the number of matches does not count as
            // exceeded.
            var all = _audit.GetRecords(new AuditRecordFilter { Limit = 0 }, out var allExceeded);

            Assert.Equal(new long[] { 1, 2 }, limited.Select(x => x.Id));
            Assert.True(exceeded);
            Assert.Equal(3, exact.Count);
            Assert.False(exactExceeded);
            Assert.Equal(3, all.Count);
            Assert.False(allExceeded);
        }

        [Fact]
        public void TestConfiguration_ReturnsTheSelfTestLinesOrTheConnectionError()
        {
            Connect();

            // TestConfiguration takes a settings string directly rather than the connected
            // configuration. The second call points at a database name that does not exist.
            var lines = _audit.TestConfiguration(_database.Settings()).Split(Environment.NewLine);
            var failure = _audit.TestConfiguration(_database.Settings().Replace(_database.Name, _database.Name + "_missing"));

            Assert.Equal(new[] { "GetDbDetails - Succeeded", "GetDbSyncInfo - Succeeded", "InsertAudit - Succeeded", "GetAuditRecords - Succeeded", "Unicode test - Succeeded" }, lines);
            Assert.Contains("does not exist", failure);
            // The self-test's insert leaves no row behind in AUDITLOG.
            Assert.Equal(0, _database.Count("AUDITLOG"));
        }

        [Fact]
        public void Cleanup_RemovesRecordsOlderThanMaxDays()
        {
            Connect();
            _audit.InsertRecords(new List<AuditRecord>
            {
                new AuditRecord { Id = 1, Time = _now - 10 },
                new AuditRecord { Id = 2, Time = _now }
            });

            // Reconnecting with a 5-day limit starts cleanup in the background. The 10-day-old
            // record is removed, and WaitFor polls until it is gone.
            Connect(maxDaysToKeep: 5);

            TestDatabase.WaitFor(() => Query().Count == 1);
            Assert.Equal(2, Query().Single().Id);
        }

        [Fact]
        public void Cleanup_KeepsAtMostMaxRecords()
        {
            Connect();
            _audit.InsertRecords(Enumerable.Range(1, 3).Select(i => new AuditRecord { Id = i, Time = _now }).ToList());

            Connect(maxRecordsToKeep: 3);
            // With the limit equal to the count there is no change to wait for, so a fixed pause
            // gives cleanup time to run before checking that nothing was removed.
            Thread.Sleep(500);
            Assert.Equal(3, Query().Count);

            Connect(maxRecordsToKeep: 2);
            TestDatabase.WaitFor(() => Query().Count <= 2);
            Assert.True(Query().Count <= 2);
        }

        [Fact]
        public void Terminate_StopsTheCleanupAndCloses()
        {
            Connect(maxDaysToKeep: 5);

            _audit.Terminate();

            // Dispose later calls Terminate a second time on the same instance.
            Assert.Throws<InvalidOperationException>(() => _audit.InsertRecords(new List<AuditRecord> { new AuditRecord() }));
        }
    }
}
