/*
 * Keeps the agent's upload queue in the UploadRequest table of a shared SQLite connection. Insert
 * adds a pending row and writes the new id back onto the request, GetNextUploadFile hands out the
 * pending row with the lowest Id, and UpdateIsCompleted closes that row with its outcome. A row
 * counts as pending while IsCompleted is 0. CancelAllUploadRequests closes every pending row as
 * failed, while DeleteAllUploadRequests drops pending and completed rows alike.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    /// <summary>The upload queue: pending requests are taken oldest first; completed ones stay until the data cleanup.</summary>
    public class LocalUploadRequestDal : LocalDalBase, ILocalUploadRequestDal
    {
        /// <summary>
        /// Error text written to each row that CancelAllUploadRequests closes, so cancelled entries
        /// can be told apart from other failures.
        /// </summary>
        public const string CancelledError = "Upload cancelled";

        public LocalUploadRequestDal(SQLiteConnection connection) : base(connection)
        {
        }

        private static LocalUploadRequest Map(IDataRecord r)
        {
            UploadTarget target;
            // A missing or unknown stored name leaves target at the enum's default value instead
            // of throwing.
            Enum.TryParse(Str(r, "UploadTarget"), out target);
            // CreatedUtc falls back to the current UTC time when FromDbTime gives no value, while
            // CompletedUtc has no fallback.
            return new LocalUploadRequest
            {
                Id = (int)Long(r, "Id"),
                SourceFullFilePath = Str(r, "SourceFullFilePath"),
                CloudSubFolder = Str(r, "CloudSubFolder"),
                Metadata = Str(r, "Metadata"),
                UploadData = Str(r, "UploadData"),
                RequestedByUsername = Str(r, "RequestedByUsername"),
                RequestedByPrincipalId = Str(r, "RequestedByPrincipalId"),
                CloudBaseFolderName = Str(r, "CloudBaseFolderName"),
                CloudBaseFolderAssetId = Str(r, "CloudBaseFolderAssetId"),
                UploadTarget = target,
                IsServiceUpload = Bool(r, "IsServiceUpload"),
                IsCompleted = Bool(r, "IsCompleted"),
                IsUploadSuccess = Bool(r, "IsUploadSuccess"),
                UploadError = Str(r, "UploadError"),
                CreatedUtc = FromDbTime(Str(r, "CreatedUtc")) ?? DateTime.UtcNow,
                CompletedUtc = FromDbTime(Str(r, "CompletedUtc"))
            };
        }

        public void Insert(LocalUploadRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The lock keeps the insert and the last_insert_rowid query together against other
            // code that locks the same connection. SQLite reports the last rowid per connection,
            // so an insert in between would hand back the wrong id.
            lock (Connection)
            {
                Execute("INSERT INTO UploadRequest (SourceFullFilePath, CloudSubFolder, Metadata, UploadData, RequestedByUsername, RequestedByPrincipalId, " +
                        "CloudBaseFolderName, CloudBaseFolderAssetId, UploadTarget, IsServiceUpload, CreatedUtc) " +
                        "VALUES (@p, @s, @m, @d, @u, @pid, @bn, @bid, @t, @svc, @c)",
                    ("@p", request.SourceFullFilePath), ("@s", request.CloudSubFolder), ("@m", request.Metadata), ("@d", request.UploadData),
                    ("@u", request.RequestedByUsername), ("@pid", request.RequestedByPrincipalId), ("@bn", request.CloudBaseFolderName),
                    ("@bid", request.CloudBaseFolderAssetId), ("@t", request.UploadTarget.ToString()), ("@svc", request.IsServiceUpload), ("@c", Now()));
                request.Id = Convert.ToInt32(Scalar("SELECT last_insert_rowid()"));
            }

            // The in-memory request is set to pending and unsuccessful to match a newly queued
            // row, whatever flags the caller passed in.
            request.IsCompleted = false;
            request.IsUploadSuccess = false;
        }

        public void UpdateIsCompleted(int id, string uploadError, string uploadData)
        {
            // Success is derived from the error text: null or empty marks the row successful,
            // while uploadError "Timeout" stores IsUploadSuccess 0 with that text. UploadData is
            // overwritten with the value given here.
            Execute("UPDATE UploadRequest SET IsCompleted = 1, IsUploadSuccess = @ok, UploadError = @e, UploadData = @d, CompletedUtc = @t WHERE Id = @id",
                ("@ok", string.IsNullOrEmpty(uploadError)), ("@e", uploadError), ("@d", uploadData), ("@t", Now()), ("@id", id));
        }

        public LocalUploadRequest GetNextUploadFile()
        {
            // Returns the pending row with the lowest Id, or null when none is pending.
            return Query("SELECT * FROM UploadRequest WHERE IsCompleted = 0 ORDER BY Id LIMIT 1", Map).FirstOrDefault();
        }

        public int CountPendingUploadRequests()
        {
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM UploadRequest WHERE IsCompleted = 0"));
        }

        public int CancelAllUploadRequests()
        {
            // Only pending rows change. They then drop out of GetNextUploadFile and
            // CountPendingUploadRequests, and rows that were already completed keep their outcome.
            return Execute("UPDATE UploadRequest SET IsCompleted = 1, IsUploadSuccess = 0, UploadError = @e, CompletedUtc = @t WHERE IsCompleted = 0",
                ("@e", CancelledError), ("@t", Now()));
        }

        public void DeleteAllUploadRequests()
        {
            Execute("DELETE FROM UploadRequest");
        }
    }
}
