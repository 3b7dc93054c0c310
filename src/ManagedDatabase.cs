/*
 * Lifecycle shared by the audit and the VA history databases. SetConfiguration first tears down
 * any earlier state, parses the JSON settings, has the subclass create a factory and initializes
 * it on a short-lived connection; only on success is the factory published and a background loop
 * started that calls the subclass's Cleanup every hour until Terminate cancels it. Data calls go
 * through Factory, which throws while no configuration is active, and open a new connection each
 * time. TestConfiguration builds its own factory and leaves the active one alone.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VMSManagedDatabases.Data;
using VMSManagedDatabases.Serialization;

namespace VMSManagedDatabases
{
    /// <summary>
    /// What the audit and the VA history databases share: configuration, connect events, the hourly cleanup and the self-test
    /// </summary>
    public abstract class ManagedDatabase<TFactory> : LoggableObject where TFactory : class, IDbFactory
    {
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// Receives OnConnected after a successful configuration and OnDisconnected, with a code
        /// and text, when disabled or failed.
        /// </summary>
        private readonly IDatabaseEventHandler _eventHandler;
        private TFactory _factory;
        private CancellationTokenSource _cleanupCancellation;
        private Task _cleanupTask;

        protected ManagedDatabase(IDatabaseEventHandler eventHandler)
        {
            _eventHandler = eventHandler;
        }

        /// <summary>
        /// Null before the first successful SetConfiguration, after a failed or disabled one, and
        /// after Terminate.
        /// </summary>
        protected TFactory Factory => _factory ?? throw new InvalidOperationException("Database is not connected.");

        protected string SystemId { get; private set; }

        #region Public methods

        public void SetConfiguration(DatabaseConfiguration config)
        {
            Logger.Info($"IsEnabled: {config.IsEnabled}");

            // Stops the old cleanup and disposes the old factory before anything new is built, so
            // a disabled or failed configuration leaves none behind.
            Terminate();
            // Kept even when disabled, so TestConfiguration can still pass it to CreateFactory.
            SystemId = config.SystemId;

            if (!config.IsEnabled)
            {
                _eventHandler.OnDisconnected(0, "Database is disabled.");
                return;
            }

            DatabaseSettings settings;
            TFactory factory = null;
            try
            {
                settings = DatabaseSettings.FromJson(config.ConfigurationData);
                factory = CreateFactory(settings.ConnectionString, config.SystemId);
                using (var connection = factory.GetDbConnection())
                {
                    connection.Open();
                    // Parsing, connecting and initializing all happen before the factory is
                    // published; an exception in any of them goes to the catch below.
                    factory.Initialize(connection);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SetConfiguration failed");
                factory?.Dispose();
                // The exception's HResult becomes the error code reported to the handler.
                _eventHandler.OnDisconnected(ex.HResult, ex.Message);
                return;
            }

            // Assigned only after success, so Factory never hands out a factory whose
            // initialization failed.
            _factory = factory;
            _eventHandler.OnConnected();
            StartCleanup(factory, settings);
        }

        public void Terminate()
        {
            Logger.Trace("");

            // Cancel, wait for the loop to end, then dispose; the loop swallows exceptions that
            // come after cancellation, so Wait returns normally, but it blocks until a running
            // Cleanup call returns.
            _cleanupCancellation?.Cancel();
            _cleanupTask?.Wait();
            _cleanupCancellation?.Dispose();
            _cleanupCancellation = null;
            _cleanupTask = null;

            // Disposed only after the cleanup task has ended, because that task uses the factory.
            _factory?.Dispose();
            _factory = null;
        }

        public string TestConfiguration(string data)
        {
            var lines = new List<string>();
            try
            {
                var settings = DatabaseSettings.FromJson(data);
                // Uses the SystemId of the last SetConfiguration; the test factory and connection
                // are disposed at the end.
                using (var factory = CreateFactory(settings.ConnectionString, SystemId))
                using (var connection = factory.GetDbConnection())
                {
                    connection.Open();
                    // Test reports through lines.Add; after an exception its message follows any
                    // lines already written.
                    factory.Test(connection, lines.Add);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "TestConfiguration failed");
                lines.Add(ex.Message);
            }

            // Example: two report lines and then a failure give three lines joined with
            // Environment.NewLine.
            return string.Join(Environment.NewLine, lines);
        }

        #endregion
        #region Protected methods

        protected abstract TFactory CreateFactory(string connectionString, string systemId);

        protected abstract void Cleanup(TFactory factory, int maxDays, long maxRecords, ISession session);

        /// <summary>
        /// The caller owns the open connection and must dispose it; throws
        /// InvalidOperationException when no configuration is active.
        /// </summary>
        protected DbConnection OpenConnection()
        {
            var connection = Factory.GetDbConnection();
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Rows were asked for with limit + 1: at most limit of them are returned, and whether there were more
        /// </summary>
        protected static List<T> ApplyLimit<T>(IList<T> rows, int limit, out bool isLimitExceeded)
        {
            // Example: limit 10 with 11 rows returns 10 and sets the flag; limit 0 returns all
            // rows and never sets it.
            isLimitExceeded = limit > 0 && rows.Count > limit;
            return rows.Take(isLimitExceeded ? limit : rows.Count).ToList();
        }

        #endregion
        #region Private methods

        private void StartCleanup(TFactory factory, DatabaseSettings settings)
        {
            // Kept in a local so the loop checks its own token even after Terminate clears the
            // field and a later configuration stores another.
            var cancellation = new CancellationTokenSource();
            _cleanupCancellation = cancellation;
            _cleanupTask = Task.Run(async () =>
            {
                // One session for the whole loop; its connection is reused across all cleanup runs
                // and disposed when the loop ends.
                using (var session = new DatabaseSession(factory, cancellation.Token))
                {
                    try
                    {
                        while (true)
                        {
                            try
                            {
                                // The first cleanup runs at once after connecting, then once an
                                // hour, always with the settings captured at start.
                                Cleanup(factory, settings.MaxDaysToKeep, settings.MaxRecordsToKeep, session);
                            }
                            catch (Exception ex) when (!cancellation.IsCancellationRequested)
                            {
                                // Logged, and the loop waits an hour and tries again; an exception
                                // after cancellation skips this and ends the loop.
                                Logger.Error(ex, "Cleanup failed");
                            }

                            // Cancellation makes the delay throw, which ends the loop through the
                            // outer catch.
                            await Task.Delay(CleanupInterval, cancellation.Token);
                        }
                    }
                    catch (Exception) when (cancellation.IsCancellationRequested)
                    {
                        Logger.Debug("Cleanup stopped");
                    }
                }
            });
        }

        #endregion
    }
}
