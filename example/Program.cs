// Plays the host server's part: configures both databases, stores a few records, reads them back,
// runs the self-tests and terminates.
using System;
using System.Collections.Generic;
using System.Text.Json;
using VMSManagedDatabases;

// The server part of the connection string comes from VMSDB_CONNECTION, or a local default when it
// is unset; each database name is appended by Configuration.
var server = Environment.GetEnvironmentVariable("VMSDB_CONNECTION") ?? "Host=127.0.0.1;Username=postgres;Password=postgres";
// Builds the JSON that DatabaseSettings.FromJson parses: the connection string with its database,
// and the retention limits that the hourly cleanup receives.
string Configuration(string database) => JsonSerializer.Serialize(new
{
    ConnectionString = $"{server};Database={database}",
    MaxDaysToKeep = 30,
    MaxRecordsToKeep = 1000000
});

var systemId = "7A1C3A51-52B9-4D38-8C5B-1B5F1C1E0001";
// Times are OLE Automation dates, days since 30 December 1899 as a double; the same value is
// turned back with DateTime.FromOADate.
var now = DateTime.UtcNow.ToOADate();

// SetConfiguration connects, initializes the schema and starts the hourly cleanup; on failure the
// handler prints the error and later calls throw because no factory is set.
var audit = new AuditDatabase(new ConsoleEventHandler("audit"));
audit.SetConfiguration(new DatabaseConfiguration { ConfigurationData = Configuration("vms_audit"), IsEnabled = true, SystemId = systemId });
// New ids continue after the last stored RefId, and InsertRecords moves the sync point to the
// greatest one. Example: with last RefId 7 the records get 8, 9 and 10, and the sync point becomes
// 10.
var lastRefId = audit.GetLastSyncInfo().RefId;
audit.InsertRecords(new List<AuditRecord>
{
    new AuditRecord { Id = lastRefId + 1, Time = now, Class = 1, Event = 10, UserId = 5, UserName = "operator", Text1 = "Login" },
    new AuditRecord { Id = lastRefId + 2, Time = now, Class = 2, Event = 20, UserId = 5, UserName = "operator", ResourceId1 = 42, ResourceTitle1 = "Camera 1", Text1 = "PTZ move" },
    new AuditRecord { Id = lastRefId + 3, Time = now, Class = 1, Event = 11, UserId = 5, UserName = "operator", Text1 = "Logout" }
});

// Limit 10 is queried as 11, so the out flag can tell whether more rows matched.
var auditFilter = new AuditRecordFilter { MinId = lastRefId + 1, Limit = 10 };
auditFilter.Classes.Add(1);
Console.WriteLine("Audit records of class 1:");
foreach (var record in audit.GetRecords(auditFilter, out var auditLimitExceeded))
{
    Console.WriteLine($"  Id {record.Id}, event {record.Event}, user {record.UserName}: {record.Text1}");
}

var syncInfo = audit.GetLastSyncInfo();
Console.WriteLine($"Audit last sync info: RefId {syncInfo.RefId}, Time {DateTime.FromOADate(syncInfo.Time):u}");

// The VA history factory also takes the SystemId, which is written into DbValues when its schema
// is created.
var vaHistory = new VAHistoryDatabase(new ConsoleEventHandler("va history"));
vaHistory.SetConfiguration(new DatabaseConfiguration { ConfigurationData = Configuration("vms_vahistory"), IsEnabled = true, SystemId = systemId });
var camera = new Guid("5D0F7A10-3C1B-4E5A-9F0E-000000000001");
var redTag = new Guid("5D0F7A10-3C1B-4E5A-9F0E-0000000000AA");
// Both records share one channel pair, so a single Channels row is found or created for them; the
// asset becomes a Tags row linked through RecordTags.
vaHistory.InsertRecords(new List<VAHistoryRecord>
{
    new VAHistoryRecord { ChannelUid = camera, ChannelTitle = "Gate camera", RecordType = (int)VAHistoryRecordType.Object, Time = now, Value = "AB 123 C", NormValue = "AB123C", Attributes = "car red",
        Assets = { new VAHistoryAsset { Uid = redTag, Tag = "Watch list", Color = 0xFF0000 } } },
    new VAHistoryRecord { ChannelUid = camera, ChannelTitle = "Gate camera", RecordType = (int)VAHistoryRecordType.Object, Time = now, Value = "XY 987 Z", NormValue = "XY987Z", Attributes = "truck white" }
});

Console.WriteLine("Analytics records of the gate camera with 'AB*':");
// From = now keeps records at or after this run's time, and RecordType Any adds no condition on
// the channel type.
var vaFilter = new VAHistoryQueryFilter { From = now, Channels = new[] { camera }, RecordType = VAHistoryRecordType.Any, NameNorm = "AB*", Limit = 10 };
foreach (var record in vaHistory.GetRecords(1, vaFilter, out var vaLimitExceeded))
{
    Console.WriteLine($"  {record} on {record.ChannelTitle} ({(VAHistoryRecordType)record.RecordType}), attributes '{record.Attributes}', tags: {string.Join(", ", record.Assets.ConvertAll(x => x.Tag))}");
}

var channels = vaHistory.GetStoredChannels();
Console.WriteLine($"Stored channels of instance {channels.InstanceUid}:");
foreach (var channel in channels.ChannelInfos)
{
    Console.WriteLine($"  {channel.ChannelGuid}: {channel.RecordTypes}");
}

// Each self-test builds its own factory and connection, and returns the report lines or the error
// message as text.
Console.WriteLine("Audit self-test:");
Console.WriteLine(audit.TestConfiguration(Configuration("vms_audit")));
Console.WriteLine("Analytics history self-test:");
Console.WriteLine(vaHistory.TestConfiguration(Configuration("vms_vahistory")));

// Terminate cancels and waits for the cleanup task before disposing the factory; without it the
// background loop would keep running.
audit.Terminate();
vaHistory.Terminate();

class ConsoleEventHandler : IDatabaseEventHandler
{
    private readonly string _name;

    public ConsoleEventHandler(string name)
    {
        _name = name;
    }

    public void OnConnected() => Console.WriteLine($"{_name}: connected");

    public void OnDisconnected(int error, string errorText) => Console.WriteLine($"{_name}: disconnected ({error}: {errorText})");
}
