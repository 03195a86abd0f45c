/*
 * Holds small pieces of agent state: a manually entered serial number, a queue of buffered events,
 * per-user and instrument-wide settings as JSON, key/value app state and remote-command ids.
 * Settings loads fall back to defaults when nothing usable is stored. The buffered-message queue
 * is read oldest first by Id and emptied by id. CommandStateDalBase gives each command-id DAL its
 * own named row in one shared table.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using Newtonsoft.Json;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalSerialNumberManualDal : LocalDalBase, ISerialNumberManualDal
    {
        public LocalSerialNumberManualDal(SQLiteConnection connection) : base(connection)
        {
        }

        public LocalSerialNumberManual Get()
        {
            // The highest Id is the latest entry. Returns null when the table is empty.
            return Query("SELECT SerialNumber FROM SerialNumberManual ORDER BY Id DESC LIMIT 1",
                r => new LocalSerialNumberManual { SerialNumber = Str(r, "SerialNumber") }).FirstOrDefault();
        }

        public void Delete()
        {
            Execute("DELETE FROM SerialNumberManual");
        }
    }

    public class LocalBufferedMessageDal : LocalDalBase, ILocalBufferedMessageDal
    {
        public LocalBufferedMessageDal(SQLiteConnection connection) : base(connection)
        {
        }

        public void InsertMessage(AddInstrumentEvent message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // AUTOINCREMENT never reuses ids, so Id order is the order the messages were queued.
            Execute("INSERT INTO BufferedMessage (Message, CreatedUtc) VALUES (@m, @t)",
                ("@m", JsonConvert.SerializeObject(message)), ("@t", Now()));
        }

        public List<LocalBufferedMessage> GetMessages(int max)
        {
            // LIMIT binds the caller's max: 0 returns nothing, and a negative value means no limit
            // in SQLite. An unreadable CreatedUtc falls back to the current time.
            return Query("SELECT Id, Message, CreatedUtc FROM BufferedMessage ORDER BY Id LIMIT @max", r => new LocalBufferedMessage
            {
                Id = (int)Long(r, "Id"),
                Message = Str(r, "Message"),
                CreatedUtc = FromDbTime(Str(r, "CreatedUtc")) ?? DateTime.UtcNow
            }, ("@max", max));
        }

        public void DeleteMessages(IEnumerable<int> ids)
        {
            var list = ids?.ToList() ?? new List<int>();
            // All deletes commit together. Ids not in the table are ignored, and a null list
            // deletes nothing.
            InTransaction(() => list.ForEach(id => Execute("DELETE FROM BufferedMessage WHERE Id = @id", ("@id", id))));
        }

        public void DeleteAll()
        {
            Execute("DELETE FROM BufferedMessage");
        }
    }

    /// <summary>Per-user settings, stored as JSON.</summary>
    public class LocalUserSettingsDal : LocalDalBase, ILocalUserSettingsDal
    {
        public LocalUserSettingsDal(SQLiteConnection connection) : base(connection)
        {
        }

        public ICAgentUserSettings Load(string userName)
        {
            // A null user name maps to the empty-string row, as in Update. Names match regardless
            // of case through the NOCASE key.
            var json = Scalar("SELECT Settings FROM UserSettings WHERE UserName = @u", ("@u", userName ?? string.Empty)) as string;
            var settings = string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<ICAgentUserSettings>(json);
            // Unknown users and blank JSON get ICAgentUserSettings.Default(), and nothing is
            // written back.
            return settings ?? ICAgentUserSettings.Default();
        }

        public void Update(string userName, ICAgentUserSettings settings)
        {
            // Null settings are stored as the defaults, so a later Load returns the same values
            // either way.
            Execute("INSERT OR REPLACE INTO UserSettings (UserName, Settings) VALUES (@u, @s)",
                ("@u", userName ?? string.Empty), ("@s", JsonConvert.SerializeObject(settings ?? ICAgentUserSettings.Default())));
        }

        public void DeleteSettingsforAllUsers()
        {
            Execute("DELETE FROM UserSettings");
        }
    }

    /// <summary>The instrument-wide settings, one JSON row.</summary>
    public class LocalInstSettingsDal : LocalDalBase, ILocalInstSettingsDal
    {
        public LocalInstSettingsDal(SQLiteConnection connection) : base(connection)
        {
        }

        public ICAgentInstSettings Load()
        {
            // The settings live in the single row with Id 1, which is the only row Save writes.
            var json = Scalar("SELECT Settings FROM InstSettings WHERE Id = 1") as string;
            var settings = string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<ICAgentInstSettings>(json);
            return settings ?? DefaultInstSettings();
        }

        public ICAgentInstSettings Get()
        {
            return Load();
        }

        public void Save(ICAgentInstSettings settings)
        {
            // The Id is fixed at 1, so REPLACE overwrites that one row instead of adding new rows.
            Execute("INSERT OR REPLACE INTO InstSettings (Id, Settings) VALUES (1, @s)",
                ("@s", JsonConvert.SerializeObject(settings ?? DefaultInstSettings())));
        }

        public ICAgentInstSettings DefaultInstSettings()
        {
            // Used by Load when nothing usable is stored and by Save when given null. Each call
            // returns a new object.
            return new ICAgentInstSettings
            {
                AutoUpgradeIsEnabled = true,
                IsAlmanacEnabled = true,
                RealTimeChroIsEnabled = true,
                RestrictRequestSupportToAdmin = false,
                AnonymousSampleMode = false
            };
        }
    }

    public class LocalAppStateDal : LocalDalBase, ILocalAppStateDal
    {
        public LocalAppStateDal(SQLiteConnection connection) : base(connection)
        {
        }

        public void Upsert(AppStateItem item)
        {
            // A null item and a null key both throw ArgumentNullException. A null Value is stored
            // as NULL.
            if (item?.Key == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            Execute("INSERT OR REPLACE INTO AppState (Key, Value) VALUES (@k, @v)", ("@k", item.Key), ("@v", item.Value));
        }

        public AppStateItem GetByKey(string key)
        {
            // Always returns an item. Its Value is null when the key is missing or its stored
            // value is NULL.
            return new AppStateItem { Key = key, Value = Scalar("SELECT Value FROM AppState WHERE Key = @k", ("@k", key)) as string };
        }

        public void DeleteRowEntry(string key)
        {
            Execute("DELETE FROM AppState WHERE Key = @k", ("@k", key));
        }
    }

    /// <summary>Remote-command ids (last seen / last received), one row per name in CommandState.</summary>
    public abstract class CommandStateDalBase : LocalDalBase
    {
        /// <summary>
        /// Names the CommandState row that this instance reads and writes. Subclasses fix it in
        /// their constructor.
        /// </summary>
        private readonly string _name;

        protected CommandStateDalBase(SQLiteConnection connection, string name) : base(connection)
        {
            _name = name;
        }

        public void Save(int commandId)
        {
            // REPLACE on the Name key keeps a single row per name.
            Execute("INSERT OR REPLACE INTO CommandState (Name, CommandId) VALUES (@n, @c)", ("@n", _name), ("@c", commandId));
        }

        public int Get()
        {
            var value = Scalar("SELECT CommandId FROM CommandState WHERE Name = @n", ("@n", _name));
            // Returns -1 when no id has been saved under this name. Stored ids are converted to
            // int.
            return value == null ? -1 : Convert.ToInt32(value);
        }
    }

    public class LocalLastReceivedCommandDal : CommandStateDalBase, ILocalLastReceivedCommandDal
    {
        /// <summary>
        /// Reads and writes the CommandState row named LastReceivedCommand.
        /// </summary>
        public LocalLastReceivedCommandDal(SQLiteConnection connection) : base(connection, "LastReceivedCommand")
        {
        }
    }

    public class LocalMethodRuntimeDal : LocalDalBase, ILocalMethodRuntimeDal
    {
        public LocalMethodRuntimeDal(SQLiteConnection connection) : base(connection)
        {
        }
    }

    public class LocalInstrumentConfigurationHistoryDal : LocalDalBase, ILocalInstrumentConfigurationHistoryDal
    {
        public LocalInstrumentConfigurationHistoryDal(SQLiteConnection connection) : base(connection)
        {
        }
    }
}
