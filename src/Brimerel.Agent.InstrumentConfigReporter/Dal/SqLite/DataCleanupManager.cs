/*
 * Deletes finished history rows that are older than the retention window, in two separate
 * databases. The cutoff is computed once as UTC text and compared as a string with the stored
 * times. The local database is cleaned first and the signature database second, each through its
 * own connection and a small LocalDalBase subclass. Any exception ends the run and is reported as
 * an error instead of being thrown to the scheduler.
 */
using System;
using System.Data.SQLite;
using Brimerel.Agent.InstrumentConfigReporter.Dal.Connection;
using Brimerel.Agent.Service.Util;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    /// <summary>
    /// Daily job (Hangfire): removes history-like rows older than <see cref="RetentionDays"/> from the local databases.
    /// Pending work (queued uploads, unsent events, unsent signatures) is never removed.
    /// </summary>
    public static class DataCleanupManager
    {
        public const int RetentionDays = 90;
        private const string EventSource = "DataCleanup";

        public static void CleanupOldSqliteRecords()
        {
            // Computed once, so both databases use the same boundary. A row stamped 89 days ago
            // sorts above it and stays, while one stamped 91 days ago sorts below it and is
            // deleted.
            var cutoff = LocalDalBase.ToDbTime(DateTime.UtcNow.AddDays(-RetentionDays));
            try
            {
                using (var connection = new SQLiteConnFactory().CreateSQLiteConnection())
                {
                    var db = new CleanupDal(connection);
                    // A completed request with no CompletedUtc falls back to CreatedUtc through
                    // IFNULL, so it still ages out. Requests not marked completed are never
                    // matched.
                    var uploads = db.Delete("DELETE FROM UploadRequest WHERE IsCompleted = 1 AND IFNULL(CompletedUtc, CreatedUtc) < @c", cutoff);
                    var bundles = db.Delete("DELETE FROM ServiceBundleHistory WHERE UpdatedUtc < @c", cutoff);
                    Log($"Removed {uploads} completed upload request(s) and {bundles} service bundle history row(s) older than {RetentionDays} days");
                }

                using (var connection = SignatureDb.Open())
                {
                    // Unsent records have a NULL SentUtc, and the IS NOT NULL test excludes them.
                    var signatures = new CleanupDal(connection).Delete("DELETE FROM SignatureRecord WHERE SentUtc IS NOT NULL AND SentUtc < @c", cutoff);
                    Log($"Removed {signatures} sent signature record(s) older than {RetentionDays} days");
                }
            }
            catch (Exception ex)
            {
                // Both databases share this one handler, so a failure in the local database also
                // skips the signature cleanup.
                ProgressNotifier.Instance?.RaiseNotifyError(EventSource, ex, "Cleanup of old SQLite records failed", nameof(CleanupOldSqliteRecords));
            }
        }

        private static void Log(string message)
        {
            ProgressNotifier.Instance?.RaiseNotifyLogOnly(EventSource, message);
        }

        private class CleanupDal : LocalDalBase
        {
            public CleanupDal(SQLiteConnection connection) : base(connection)
            {
            }

            public int Delete(string sql, string cutoff)
            {
                // Binds the cutoff to @c, the single parameter every cleanup statement uses, and
                // returns the number of deleted rows.
                return Execute(sql, ("@c", cutoff));
            }
        }
    }
}
