/*
 * Creates every table of the agent's local SQLite database and seeds the risky-extension list
 * once. Create runs the whole CREATE TABLE batch and then, in the same transaction, inserts the
 * default extensions only when RiskyFileExtension is empty, then commits. Every statement is
 * guarded, and SQLiteConnFactory's parameterless form calls Create on each connection it opens. A
 * second call therefore leaves existing tables and rows as they are, and a stored extension list
 * is never overwritten by the defaults.
 */
using System.Data.SQLite;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.Connection
{
    /// <summary>Tables of the agent's local database. Times are UTC text "yyyy-MM-dd HH:mm:ss" (comparable with SQLite datetime()).</summary>
    public static class LocalAgentDbSchema
    {
        /// <summary>
        /// Every field is zero-padded and runs from year down to second, so comparing two such
        /// strings with &lt; or &gt; gives the same answer as comparing the times. The cleanup
        /// deletes rely on this.
        /// </summary>
        public const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Each statement uses IF NOT EXISTS, so the batch can run on every open, but it never adds
        /// columns to a table that already exists. NOCASE keys make user names, material ids and
        /// extensions match regardless of letter case, so "EXE" and "exe" are the same row.
        /// </summary>
        private const string Sql = @"
CREATE TABLE IF NOT EXISTS InstrumentRegistration (Slot INTEGER PRIMARY KEY, DeviceId TEXT, MasterToken TEXT,
    RegisteredByUserName TEXT, RegisteredByPrincipalId TEXT, InstrumentName TEXT, Cert TEXT, PrivKey TEXT, PubKey TEXT, CreatedUtc TEXT);
CREATE TABLE IF NOT EXISTS SerialNumberManual (Id INTEGER PRIMARY KEY, SerialNumber TEXT);
CREATE TABLE IF NOT EXISTS BufferedMessage (Id INTEGER PRIMARY KEY AUTOINCREMENT, Message TEXT NOT NULL, CreatedUtc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS UserSettings (UserName TEXT PRIMARY KEY COLLATE NOCASE, Settings TEXT);
CREATE TABLE IF NOT EXISTS InstSettings (Id INTEGER PRIMARY KEY, Settings TEXT);
CREATE TABLE IF NOT EXISTS LinkedUser (UserName TEXT PRIMARY KEY COLLATE NOCASE, PrincipalId TEXT, ContactNumber TEXT, Role TEXT,
    IsServiceContactNumber INTEGER NOT NULL DEFAULT 0, IsActive INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS AppState (Key TEXT PRIMARY KEY, Value TEXT);
CREATE TABLE IF NOT EXISTS CommandState (Name TEXT PRIMARY KEY, CommandId INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS InstalledSoftware (Id INTEGER PRIMARY KEY AUTOINCREMENT, Company TEXT, SoftwareName TEXT, Version TEXT, InstalledDate TEXT);
CREATE TABLE IF NOT EXISTS InstrumentConfiguration (Id INTEGER PRIMARY KEY AUTOINCREMENT, Config TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS ServiceBundleHistory (Id INTEGER PRIMARY KEY AUTOINCREMENT, RequestId TEXT, UploadRequestId INTEGER NOT NULL DEFAULT 0,
    History TEXT NOT NULL, UpdatedUtc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS UploadRequest (Id INTEGER PRIMARY KEY AUTOINCREMENT, SourceFullFilePath TEXT, CloudSubFolder TEXT, Metadata TEXT,
    UploadData TEXT, RequestedByUsername TEXT, RequestedByPrincipalId TEXT, CloudBaseFolderName TEXT, CloudBaseFolderAssetId TEXT,
    UploadTarget TEXT, IsServiceUpload INTEGER NOT NULL DEFAULT 0, IsCompleted INTEGER NOT NULL DEFAULT 0,
    IsUploadSuccess INTEGER NOT NULL DEFAULT 0, UploadError TEXT, CreatedUtc TEXT NOT NULL, CompletedUtc TEXT);
CREATE TABLE IF NOT EXISTS SymptomCode (MaterialId TEXT PRIMARY KEY COLLATE NOCASE, Codes TEXT, UpdatedUtc TEXT);
CREATE TABLE IF NOT EXISTS RiskyFileExtension (Extension TEXT PRIMARY KEY COLLATE NOCASE);
";

        /// <summary>Used until the cloud supplies its own list.</summary>
        private static readonly string[] DefaultRiskyExtensions =
        {
            "exe", "com", "bat", "cmd", "msi", "msp", "scr", "pif", "vbs", "vbe", "js", "jse", "wsf", "wsh", "ps1", "hta", "cpl", "jar", "reg", "lnk"
        };

        public static void Create(SQLiteConnection connection)
        {
            // Creation and seeding commit together. If anything throws, the transaction is
            // disposed without Commit and SQLite rolls back both, since its DDL is transactional.
            using (var transaction = connection.BeginTransaction())
            {
                // The command text holds many statements, and System.Data.SQLite executes them one
                // after another.
                using (var command = new SQLiteCommand(Sql, connection, transaction))
                {
                    command.ExecuteNonQuery();
                }

                using (var count = new SQLiteCommand("SELECT COUNT(*) FROM RiskyFileExtension", connection, transaction))
                {
                    // COUNT(*) comes back as a 64-bit integer, hence the cast to long. Seeding
                    // only an empty table keeps a list saved by InsertFileExtensions across
                    // restarts. A list saved empty is refilled with the defaults on the next open.
                    if ((long)count.ExecuteScalar() == 0)
                    {
                        foreach (var ext in DefaultRiskyExtensions)
                        {
                            // INSERT OR IGNORE lets a duplicate key pass without failing the
                            // transaction.
                            using (var insert = new SQLiteCommand("INSERT OR IGNORE INTO RiskyFileExtension (Extension) VALUES (@e)", connection, transaction))
                            {
                                insert.Parameters.AddWithValue("@e", ext);
                                insert.ExecuteNonQuery();
                            }
                        }
                    }
                }

                transaction.Commit();
            }
        }
    }
}
