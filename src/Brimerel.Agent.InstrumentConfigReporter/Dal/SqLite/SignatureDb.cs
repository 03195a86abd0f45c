/*
 * Keeps electronic-signature packets in a separate SQLite file until they are marked sent, along
 * with a single service-contact row. InitializeInstance must run first: it opens the connection
 * through a factory that is given CreateSchema, and it builds the private Records helper that
 * every public method reaches through Db. A record is unsent while SentUtc is null. MarkFailed
 * only counts the attempt and stores the error, so the row keeps appearing in GetUnsent, while
 * DeleteOlderThan removes rows by age whether they were sent or not. Dispose drops the connection,
 * and calls then throw until InitializeInstance runs again.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Brimerel.Agent.InstrumentConfigReporter.Dal.Connection;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    /// <summary>
    /// The electronic-signature store, a SQLite file of its own (Signature.db): packets are kept until sent to the cloud,
    /// and removed by age.
    /// </summary>
    public class SignatureDb : ISignatureDb, IDisposable
    {
        public const string FileName = "Signature.db";
        private const string EventSource = "SignatureDb";

        /// <summary>
        /// IF NOT EXISTS lets the script run against an existing file without error. CHECK (Id = 1)
        /// limits ServiceContactInfo to one row, which SaveServiceContactInfo overwrites. The index
        /// covers CreatedUtc, the column that GetUnsent and DeleteOlderThan filter on.
        /// </summary>
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS SignatureRecord (Id INTEGER PRIMARY KEY AUTOINCREMENT, DeviceId TEXT, Packet TEXT NOT NULL,
    CreatedUtc TEXT NOT NULL, SentUtc TEXT, Attempts INTEGER NOT NULL DEFAULT 0, LastError TEXT);
CREATE INDEX IF NOT EXISTS IX_SignatureRecord_CreatedUtc ON SignatureRecord (CreatedUtc);
CREATE TABLE IF NOT EXISTS ServiceContactInfo (Id INTEGER PRIMARY KEY CHECK (Id = 1), DeviceId TEXT, InstrumentName TEXT,
    SerialNumbers TEXT, ContactUserName TEXT, ContactNumber TEXT, UpdatedUtc TEXT NOT NULL);";

        private SQLiteConnection _connection;
        private Records _records;

        public static void CreateSchema(SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(Schema, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        public static SQLiteConnection Open()
        {
            return new SQLiteConnFactory(FileName, CreateSchema).CreateSQLiteConnection();
        }

        public void InitializeInstance(IProgressNotifier progressNotifier)
        {
            // Repeat calls return here, so the existing connection and Records object stay in use.
            if (_connection != null)
            {
                return;
            }

            _connection = Open();
            _records = new Records(_connection);
            progressNotifier?.RaiseNotifyLogOnly(EventSource,
                $"Signature database ready, {_records.CountUnsent()} unsent signature record(s)");
        }

        /// <summary>
        /// Throws before InitializeInstance has run or after Dispose.
        /// </summary>
        private Records Db => _records ?? throw new InvalidOperationException("The signature database is not initialized");

        public int InsertSignature(string deviceId, string packetJson) => Db.Insert(deviceId, packetJson);

        public List<LocalSignatureRecord> GetUnsentSignatures(DateTime sinceUtc) => Db.GetUnsent(sinceUtc);

        public void MarkSent(int id) => Db.MarkSent(id);

        public void MarkFailed(int id, string error) => Db.MarkFailed(id, error);

        public int DeleteOlderThan(DateTime cutoffUtc) => Db.DeleteOlderThan(cutoffUtc);

        public void SaveServiceContactInfo(string deviceId, string instrumentName, string serialNumbers, string contactUserName, string contactNumber) =>
            Db.SaveServiceContactInfo(deviceId, instrumentName, serialNumbers, contactUserName, contactNumber);

        public void Dispose()
        {
            // Nulling the fields makes Db throw afterwards and lets InitializeInstance open a new
            // connection.
            _connection?.Close();
            _connection = null;
            _records = null;
        }

        private class Records : LocalDalBase
        {
            public Records(SQLiteConnection connection) : base(connection)
            {
            }

            public long CountUnsent()
            {
                return Convert.ToInt64(Scalar("SELECT COUNT(*) FROM SignatureRecord WHERE SentUtc IS NULL"));
            }

            public int Insert(string deviceId, string packetJson)
            {
                if (string.IsNullOrEmpty(packetJson))
                {
                    throw new ArgumentException("The signature packet is empty", nameof(packetJson));
                }

                // Holding the lock keeps the insert and last_insert_rowid together, because SQLite
                // reports the last rowid per connection.
                lock (Connection)
                {
                    Execute("INSERT INTO SignatureRecord (DeviceId, Packet, CreatedUtc) VALUES (@d, @p, @t)",
                        ("@d", deviceId), ("@p", packetJson), ("@t", Now()));
                    return Convert.ToInt32(Scalar("SELECT last_insert_rowid()"));
                }
            }

            public List<LocalSignatureRecord> GetUnsent(DateTime sinceUtc)
            {
                // CreatedUtc is TEXT, so >= compares strings and follows time order only as far as
                // ToDbTime's format sorts chronologically. The sinceUtc bound is inclusive, and
                // rows come back in Id order.
                return Query("SELECT * FROM SignatureRecord WHERE SentUtc IS NULL AND CreatedUtc >= @since ORDER BY Id", r => new LocalSignatureRecord
                {
                    Id = (int)Long(r, "Id"),
                    DeviceId = Str(r, "DeviceId"),
                    Packet = Str(r, "Packet"),
                    CreatedUtc = FromDbTime(Str(r, "CreatedUtc")) ?? DateTime.UtcNow,
                    SentUtc = FromDbTime(Str(r, "SentUtc")),
                    Attempts = (int)Long(r, "Attempts"),
                    LastError = Str(r, "LastError")
                }, ("@since", ToDbTime(sinceUtc)));
            }

            public void MarkSent(int id)
            {
                // A successful send also counts as an attempt and clears the last error. For
                // example, two failures followed by a send leave Attempts at 3 and LastError at
                // NULL.
                Execute("UPDATE SignatureRecord SET SentUtc = @t, Attempts = Attempts + 1, LastError = NULL WHERE Id = @id", ("@t", Now()), ("@id", id));
            }

            public void MarkFailed(int id, string error)
            {
                // SentUtc stays NULL, so GetUnsent still returns the row and CountUnsent still
                // counts it.
                Execute("UPDATE SignatureRecord SET Attempts = Attempts + 1, LastError = @e WHERE Id = @id", ("@e", error), ("@id", id));
            }

            public int DeleteOlderThan(DateTime cutoffUtc)
            {
                // Deletes by CreatedUtc alone, unsent rows included, and rows exactly at the
                // cutoff are kept.
                return Execute("DELETE FROM SignatureRecord WHERE CreatedUtc < @c", ("@c", ToDbTime(cutoffUtc)));
            }

            public void SaveServiceContactInfo(string deviceId, string instrumentName, string serialNumbers, string contactUserName, string contactNumber)
            {
                // With Id fixed at 1, INSERT OR REPLACE replaces the single row on each save.
                // UpdatedUtc is written in the round-trip ISO 8601 format.
                Execute("INSERT OR REPLACE INTO ServiceContactInfo (Id, DeviceId, InstrumentName, SerialNumbers, ContactUserName, ContactNumber, UpdatedUtc) " +
                    "VALUES (1, @d, @i, @s, @u, @n, @t)", ("@d", deviceId), ("@i", instrumentName), ("@s", serialNumbers),
                    ("@u", contactUserName), ("@n", contactNumber), ("@t", DateTime.UtcNow.ToString("o")));
            }
        }
    }
}
