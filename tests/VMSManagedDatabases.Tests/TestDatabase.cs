/*
 * Gives each test a throwaway PostgreSQL database and records the events an IDatabaseEventHandler
 * receives. TestDatabase creates its uniquely named database in the constructor through the
 * server-level connection, hands out connection strings and JSON settings for it, and drops it on
 * Dispose. EventRecorder keeps events as strings in arrival order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using Npgsql;

namespace VMSManagedDatabases.Tests
{
    /// <summary>
    /// A database of its own on the server that VMSDB_CONNECTION names, dropped at the end
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public const string SystemId = "0F3E2D1C-0000-4000-8000-000000000001";

        public static readonly string Server = Environment.GetEnvironmentVariable("VMSDB_CONNECTION") ?? "Host=127.0.0.1;Username=postgres;Password=postgres";

        public TestDatabase()
        {
            Execute(Server, $"CREATE DATABASE {Name};");
        }

        /// <summary>
        /// The property initializer runs before the constructor body, so Name is already set when
        /// CREATE DATABASE uses it. The N format gives lowercase hex with no hyphens, so the name
        /// works as an unquoted identifier.
        /// </summary>
        public string Name { get; } = "vmsdb_test_" + Guid.NewGuid().ToString("N");

        public string ConnectionString => $"{Server};Database={Name}";

        public string Settings(int maxDaysToKeep = 0, long maxRecordsToKeep = 0)
        {
            // The anonymous type's property names must match DatabaseSettings exactly, since
            // System.Text.Json matches names case-sensitively by default.
            return JsonSerializer.Serialize(new { ConnectionString, MaxDaysToKeep = maxDaysToKeep, MaxRecordsToKeep = maxRecordsToKeep });
        }

        public DatabaseConfiguration Configuration(int maxDaysToKeep = 0, long maxRecordsToKeep = 0, string systemId = SystemId)
        {
            return new DatabaseConfiguration { ConfigurationData = Settings(maxDaysToKeep, maxRecordsToKeep), IsEnabled = true, SystemId = systemId };
        }

        public void Execute(string sql) => Execute(ConnectionString, sql);

        /// <summary>
        /// table is placed straight after FROM, so callers can append a WHERE clause, as the
        /// cancellation test does.
        /// </summary>
        public long Count(string table)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                return (long)new NpgsqlCommand($"SELECT COUNT(*) FROM {table};", connection).ExecuteScalar();
            }
        }

        /// <summary>
        /// Waits up to 20 s for the background work to bring the condition about
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(20))
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            // This runs on the server connection because PostgreSQL refuses to drop the database a
            // session is connected to. FORCE ends any sessions still open on it.
            Execute(Server, $"DROP DATABASE IF EXISTS {Name} WITH (FORCE);");
        }

        private static void Execute(string connectionString, string sql)
        {
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                new NpgsqlCommand(sql, connection).ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// The host's event handler: remembers what it heard
    /// </summary>
    public class EventRecorder : IDatabaseEventHandler
    {
        public List<string> Events { get; } = new List<string>();

        public void OnConnected() => Events.Add("Connected");

        /// <summary>
        /// The error code is dropped and only the text is kept.
        /// </summary>
        public void OnDisconnected(int error, string errorText) => Events.Add($"Disconnected: {errorText}");
    }
}
