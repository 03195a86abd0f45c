/*
 * Stores three kinds of data: the installed-software list, the instrument configurations as one
 * JSON text per row, and service bundle histories keyed by request id. Whole-list writes delete
 * and reinsert inside one transaction, so the lock keeps other DALs on the connection from seeing
 * a half-replaced list. Reads return rows in Id order, which is insertion order. JSON rows are
 * serialised with Json.NET on write, and on read any row that deserialises to null is dropped.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.ServiceBundle;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    /// <summary>The installed software seen at the last check.</summary>
    public class LocalInstalledSoftwareDal : LocalDalBase, ILocalInstalledSoftwareDal
    {
        public LocalInstalledSoftwareDal(SQLiteConnection connection) : base(connection)
        {
        }

        public List<LocalInstalledSoftware> Get()
        {
            // Columns are read by name, so the mapping does not depend on column order. Id order
            // returns the list in the order it was saved.
            return Query("SELECT * FROM InstalledSoftware ORDER BY Id", r => new LocalInstalledSoftware
            {
                Company = Str(r, "Company"),
                SoftwareName = Str(r, "SoftwareName"),
                Version = Str(r, "Version"),
                InstalledDate = Str(r, "InstalledDate")
            });
        }

        public void ReplaceAll(List<LocalInstalledSoftware> current)
        {
            InTransaction(() =>
            {
                // The delete and the inserts share one transaction, so a failure partway restores
                // the previous list. A null list just empties the table.
                Execute("DELETE FROM InstalledSoftware");
                foreach (var sw in current ?? new List<LocalInstalledSoftware>())
                {
                    Execute("INSERT INTO InstalledSoftware (Company, SoftwareName, Version, InstalledDate) VALUES (@c, @n, @v, @d)",
                        ("@c", sw.Company), ("@n", sw.SoftwareName), ("@v", sw.Version), ("@d", sw.InstalledDate));
                }
            });
        }

        public void DeleteAll()
        {
            Execute("DELETE FROM InstalledSoftware");
        }
    }

    /// <summary>The configured instruments (modules) of this system, one JSON row each, in their order.</summary>
    public class LocalInstrumentConfigurationDal : LocalDalBase, ILocalInstrumentConfigurationDal
    {
        public LocalInstrumentConfigurationDal(SQLiteConnection connection) : base(connection)
        {
        }

        public List<LocalInstrumentConfiguration> Get()
        {
            // A row holding JSON null deserialises to null and is skipped. Malformed JSON throws
            // and ends the whole read.
            return Query("SELECT Config FROM InstrumentConfiguration ORDER BY Id", r => Str(r, "Config"))
                .Select(json => JsonConvert.DeserializeObject<LocalInstrumentConfiguration>(json))
                .Where(c => c != null)
                .ToList();
        }

        public bool DeleteAllAndInsert(List<LocalInstrumentConfiguration> configs)
        {
            InTransaction(() =>
            {
                Execute("DELETE FROM InstrumentConfiguration");
                // Null entries are dropped, so the stored count can be smaller than the list's
                // count.
                foreach (var config in (configs ?? new List<LocalInstrumentConfiguration>()).Where(c => c != null))
                {
                    Execute("INSERT INTO InstrumentConfiguration (Config) VALUES (@c)", ("@c", JsonConvert.SerializeObject(config)));
                }
            });
            // Returns true once the transaction commits. Failures surface as exceptions, not as
            // false.
            return true;
        }

        public void UpdateSerialNumberAndServiceProvider()
        {
            // All rows are read before the transaction opens, then each one is rewritten by Id
            // inside it.
            var rows = Query("SELECT Id, Config FROM InstrumentConfiguration", r => new { Id = Long(r, "Id"), Config = Str(r, "Config") });
            InTransaction(() =>
            {
                foreach (var row in rows)
                {
                    // A JObject keeps properties that the model lacks, so editing the raw JSON
                    // clears two kinds of values without dropping anything else.
                    var config = JObject.Parse(row.Config);
                    // serial numbers typed in by a user belong to the registration; reported ones stay
                    if (config.Value<bool?>("IsEditable") == true)
                    {
                        // Only an explicit true clears the serial number. A missing, null or false
                        // IsEditable leaves it as it is.
                        config["SerialNumber"] = null;
                    }

                    // Matches any property whose name contains ServiceProvider in any letter case,
                    // and ToList copies the matches before their values change. For example,
                    // {"IsServiceProvider":true,"ServiceProviderName":"x"} becomes
                    // {"IsServiceProvider":false,"ServiceProviderName":null}.
                    foreach (var property in config.Properties().Where(p => p.Name.IndexOf("ServiceProvider", StringComparison.OrdinalIgnoreCase) >= 0).ToList())
                    {
                        property.Value = property.Value.Type == JTokenType.Boolean ? (JToken)false : JValue.CreateNull();
                    }

                    Execute("UPDATE InstrumentConfiguration SET Config = @c WHERE Id = @id", ("@c", config.ToString(Formatting.None)), ("@id", row.Id));
                }
            });
        }
    }

    /// <summary>Service bundle requests and their uploads, one JSON row per RequestId (UploadRequestId kept as a column to find it).</summary>
    public class LocalServiceBundleHistoryDal : LocalDalBase, ILocalServiceBundleHistoryDal
    {
        public LocalServiceBundleHistoryDal(SQLiteConnection connection) : base(connection)
        {
        }

        public void InsertOrUpdate(ServiceBundleHistory history)
        {
            // history?.RequestId is null when history itself is null, so a null history throws the
            // same ArgumentException.
            if (string.IsNullOrEmpty(history?.RequestId))
            {
                throw new ArgumentException("A service bundle history needs a request id", nameof(history));
            }

            // Set before serialising so the stored JSON carries the update time. The UpdatedUtc
            // column gets its own text from Now().
            history.UpdatedUtc = DateTime.UtcNow;
            InTransaction(() =>
            {
                var json = JsonConvert.SerializeObject(history);
                // Runs the update first and inserts only when no row matched. RequestId has no
                // unique constraint, so this is what keeps one row per request. The check and the
                // insert share the transaction and the connection lock.
                if (Execute("UPDATE ServiceBundleHistory SET UploadRequestId = @u, History = @h, UpdatedUtc = @t WHERE RequestId = @r",
                        ("@u", history.UploadRequestId), ("@h", json), ("@t", Now()), ("@r", history.RequestId)) == 0)
                {
                    Execute("INSERT INTO ServiceBundleHistory (RequestId, UploadRequestId, History, UpdatedUtc) VALUES (@r, @u, @h, @t)",
                        ("@r", history.RequestId), ("@u", history.UploadRequestId), ("@h", json), ("@t", Now()));
                }
            });
        }

        private List<ServiceBundleHistory> Select(string where, params (string Name, object Value)[] args)
        {
            // where is joined into the SQL text. Only the fixed clauses below are passed, and
            // their values are bound as parameters.
            return Query("SELECT History FROM ServiceBundleHistory " + where + " ORDER BY Id", r => Str(r, "History"), args)
                .Select(json => JsonConvert.DeserializeObject<ServiceBundleHistory>(json))
                .Where(h => h != null)
                .ToList();
        }

        public ServiceBundleHistory GetByRequestId(string requestId)
        {
            // If several rows share the request id, LastOrDefault picks the one with the highest
            // Id. Returns null when there is none.
            return Select("WHERE RequestId = @r", ("@r", requestId)).LastOrDefault();
        }

        public ServiceBundleHistory GetByUploadRequestId(int uploadRequestId)
        {
            // Matches the UploadRequestId column, which InsertOrUpdate writes from the same
            // history object.
            return Select("WHERE UploadRequestId = @u", ("@u", uploadRequestId)).LastOrDefault();
        }

        public List<ServiceBundleHistory> GetAll()
        {
            return Select(string.Empty);
        }

        public int DeleteByRequestId(string requestId)
        {
            return Execute("DELETE FROM ServiceBundleHistory WHERE RequestId = @r", ("@r", requestId));
        }

        public void DeleteAllServiceBundleHistory()
        {
            Execute("DELETE FROM ServiceBundleHistory");
        }
    }
}
