// Stand-in for the Brimerel cloud back end (gateway database, user directory, reference data and object store).
// The real cloud cannot be reached here; this in-process stand-in keeps its state in JSON files under the folder of
// appSetting "StandInCloudFolder" so that every answer of GwClient/GwDcClient/the Adapt client comes from what was
// stored or sent before. Other stand-ins (Device Connect) use the public members of StandInCloud.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.AgentApiClient
{
    /// <summary>A cloud user account (accounts.json, edited by the user).</summary>
    public class StandInAccount
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string PrincipalId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ContactNumber { get; set; }
    }

    public class StandInLinkedUser
    {
        public string PrincipalId { get; set; }
        public string UserName { get; set; }
        /// <summary>"Admin" or "User".</summary>
        public string Role { get; set; }
        public DateTime LinkedUtc { get; set; }
    }

    /// <summary>A registered instrument (devices.json).</summary>
    public class StandInDevice
    {
        public string DeviceId { get; set; }
        public string MasterToken { get; set; }
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public string InstrumentModel { get; set; }
        public string MachineName { get; set; }
        public string TimeZoneId { get; set; }
        public bool RemoteAcquisitionEnabled { get; set; }
        public string RegisteredBy { get; set; }
        public string RegisteredByPrincipalId { get; set; }
        public DateTime RegisteredUtc { get; set; }
        public string ClientEnv { get; set; }
        public string ClientVersion { get; set; }
        public bool AlmanacEnabled { get; set; } = true;
        public DateTime? EulaAcceptedUtc { get; set; }
        public string EulaAcceptedBy { get; set; }
        public DateTime? AgentDisconnectedUtc { get; set; }
        public List<StandInLinkedUser> LinkedUsers { get; set; } = new List<StandInLinkedUser>();
        public JToken ConfiguredInstruments { get; set; }
        public DateTime? ConfiguredInstrumentsUtc { get; set; }
        public JToken InstrumentState { get; set; }
        public DateTime? InstrumentStateUtc { get; set; }
    }

    public class StandInAssetVersion
    {
        public int Version { get; set; }
        public long Size { get; set; }
        public string BlobFile { get; set; }
        public string UploadedBy { get; set; }
        public DateTime CreatedUtc { get; set; }
        public Dictionary<string, object> Metadata { get; set; }
    }

    /// <summary>A folder or file of the cloud storage (storage.json); file bytes are under storage/blobs.</summary>
    public class StandInAsset
    {
        public string AssetId { get; set; }
        public string Name { get; set; }
        /// <summary>"FOLDER" or "FILE".</summary>
        public string Type { get; set; }
        public string ParentId { get; set; }
        /// <summary>Principal id of the owner, or "device:&lt;id&gt;" / "service:&lt;id&gt;" for instrument and service folders.</summary>
        public string Owner { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public List<StandInAssetVersion> Versions { get; set; } = new List<StandInAssetVersion>();

        [JsonIgnore]
        public bool IsFolder => Type == "FOLDER";
    }

    public class StandInUpload
    {
        public string UploadId { get; set; }
        public string DeviceId { get; set; }
        public string UserName { get; set; }
        public string ParentId { get; set; }
        public string FileName { get; set; }
        /// <summary>Owner of the file once stored (principal id, or "service:&lt;device id&gt;").</summary>
        public string Owner { get; set; }
        public long FileSize { get; set; }
        public long PartSize { get; set; }
        public int PartCount { get; set; }
        public DateTime StartedUtc { get; set; }
    }

    public class StandInStorage
    {
        /// <summary>Quota of every account without an entry in QuotaBytes.</summary>
        public long DefaultQuotaBytes { get; set; } = 10L * 1024 * 1024 * 1024;
        /// <summary>Quota by principal id (edit to give an account more or less space).</summary>
        public Dictionary<string, long> QuotaBytes { get; set; } = new Dictionary<string, long>();
        public List<StandInAsset> Assets { get; set; } = new List<StandInAsset>();
        public List<StandInUpload> Uploads { get; set; } = new List<StandInUpload>();
    }

    /// <summary>Something an instrument sent (events.json): logbook events, signatures, service bundle statuses.</summary>
    public class StandInEvent
    {
        public string DeviceId { get; set; }
        public string Kind { get; set; }
        public DateTime ReceivedUtc { get; set; }
        public JToken Data { get; set; }
    }

    /// <summary>A command for an instrument, delivered by the Device Connect stand-in (remotecommands.json).</summary>
    public class StandInRemoteCommand
    {
        public string Id { get; set; }
        /// <summary>Target device; null or empty: any device.</summary>
        public string DeviceId { get; set; }
        /// <summary>e.g. "Rename", "Disconnect", "LinkAdminUser", "LinkUser", "UnlinkUser", "ModifyUserRole".</summary>
        public string Command { get; set; }
        public Dictionary<string, string> Args { get; set; } = new Dictionary<string, string>();
        public DateTime CreatedUtc { get; set; }
    }

    /// <summary>
    /// The stand-in cloud's files. Every member locks <see cref="Sync"/>; callers that read and write several
    /// files in one operation lock it themselves.
    /// </summary>
    public static class StandInCloud
    {
        public const string AccountsFile = "accounts.json";
        public const string SymptomCodesFile = "symptomcodes.json";
        public const string RiskyExtensionsFile = "riskyfileextensions.json";
        public const string DevicesFile = "devices.json";
        public const string StorageFile = "storage.json";
        public const string EventsFile = "events.json";
        public const string TicketsFile = "tickets.json";
        public const string RemoteCommandsFile = "remotecommands.json";
        public const string ReleaseManifestPath = "apps/lsms/instagent/releases.txt";

        public static readonly object Sync = new object();
        private static string _folder;

        /// <summary>Absolute folder of the stand-in cloud (appSetting StandInCloudFolder, default "StandInCloud").</summary>
        public static string Folder
        {
            get
            {
                lock (Sync)
                {
                    if (_folder == null)
                    {
                        var setting = ConfigurationManager.AppSettings["StandInCloudFolder"];
                        _folder = ResolveFolder(string.IsNullOrWhiteSpace(setting) ? "StandInCloud" : setting);
                        EnsureDefaults();
                    }

                    return _folder;
                }
            }
            set
            {
                lock (Sync)
                {
                    _folder = value == null ? null : ResolveFolder(value);
                    if (_folder != null)
                    {
                        EnsureDefaults();
                    }
                }
            }
        }

        public static string ResolveFolder(string path)
        {
            if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                path = new Uri(path).LocalPath;
            }

            return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }

        public static string PathOf(string relative)
        {
            return Path.Combine(Folder, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        public static T Load<T>(string file) where T : new()
        {
            lock (Sync)
            {
                var path = PathOf(file);
                if (!File.Exists(path))
                {
                    return new T();
                }

                var text = File.ReadAllText(path);
                return string.IsNullOrWhiteSpace(text) ? new T() : (JsonConvert.DeserializeObject<T>(text) ?? new T());
            }
        }

        public static void Save(string file, object value)
        {
            lock (Sync)
            {
                var path = PathOf(file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var temp = path + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(value, Formatting.Indented));
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(temp, path);
            }
        }

        public static List<StandInAccount> GetAccounts()
        {
            return Load<List<StandInAccount>>(AccountsFile).Where(a => a != null && !string.IsNullOrWhiteSpace(a.UserName)).ToList();
        }

        /// <summary>Account by user name / e-mail (case-insensitive) or by principal id; null when unknown.</summary>
        public static StandInAccount FindAccount(string userNameOrPrincipalId)
        {
            if (string.IsNullOrWhiteSpace(userNameOrPrincipalId))
            {
                return null;
            }

            var key = userNameOrPrincipalId.Trim();
            return GetAccounts().FirstOrDefault(a => string.Equals(a.UserName, key, StringComparison.OrdinalIgnoreCase)
                                                     || string.Equals(a.PrincipalId, key, StringComparison.OrdinalIgnoreCase));
        }

        public static List<StandInDevice> GetDevices()
        {
            return Load<List<StandInDevice>>(DevicesFile);
        }

        /// <summary>Registration of a device (with master token, linked users, reports); null when not registered.</summary>
        public static StandInDevice GetDevice(string deviceId)
        {
            return GetDevices().FirstOrDefault(d => d.DeviceId == deviceId);
        }

        /// <summary>Changes a registration; returns false when the device is not registered.</summary>
        public static bool UpdateDevice(string deviceId, Action<StandInDevice> change)
        {
            lock (Sync)
            {
                var devices = GetDevices();
                var device = devices.FirstOrDefault(d => d.DeviceId == deviceId);
                if (device == null)
                {
                    return false;
                }

                change(device);
                Save(DevicesFile, devices);
                return true;
            }
        }

        public static List<StandInEvent> GetEvents(string deviceId = null)
        {
            return Load<List<StandInEvent>>(EventsFile).Where(e => deviceId == null || e.DeviceId == deviceId).ToList();
        }

        public static void AddEvents(IEnumerable<StandInEvent> events)
        {
            lock (Sync)
            {
                var all = Load<List<StandInEvent>>(EventsFile);
                all.AddRange(events);
                Save(EventsFile, all);
            }
        }

        /// <summary>Adds a command for a device (deviceId null: the next device that asks).</summary>
        public static StandInRemoteCommand QueueRemoteCommand(string deviceId, string command, Dictionary<string, string> args = null)
        {
            lock (Sync)
            {
                var commands = Load<List<StandInRemoteCommand>>(RemoteCommandsFile);
                var item = new StandInRemoteCommand
                {
                    Id = Guid.NewGuid().ToString("N"),
                    DeviceId = deviceId,
                    Command = command,
                    Args = args ?? new Dictionary<string, string>(),
                    CreatedUtc = DateTime.UtcNow
                };
                commands.Add(item);
                Save(RemoteCommandsFile, commands);
                return item;
            }
        }

        /// <summary>Removes and returns the pending commands for a device (and those with no device).</summary>
        public static List<StandInRemoteCommand> TakeRemoteCommands(string deviceId)
        {
            lock (Sync)
            {
                var commands = Load<List<StandInRemoteCommand>>(RemoteCommandsFile);
                var taken = commands.Where(c => c != null && (string.IsNullOrEmpty(c.DeviceId) || c.DeviceId == deviceId)).ToList();
                if (taken.Count > 0)
                {
                    Save(RemoteCommandsFile, commands.Except(taken).ToList());
                }

                return taken;
            }
        }

        /// <summary>
        /// The released agent version (apps/lsms/instagent/releases.txt): one release per line, the version (and the installer's SHA-256),
        /// each optionally followed by its "ReleaseDate=yyyy-MM-dd" and "MinimumAgentSupported=x.y.z" lines; the highest version is the
        /// released one, as the updater reads it. Null when the file is missing or names no version.
        /// </summary>
        public static AppVersionInfo ReadReleaseManifest()
        {
            var path = PathOf(ReleaseManifestPath);
            if (!File.Exists(path))
            {
                return null;
            }

            AppVersionInfo info = null, release = null;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var pair = line.Split(new[] { '=' }, 2);
                var value = pair.Length == 2 ? pair[1].Trim() : null;
                if (value == null && Version.TryParse(line.Split(' ', '\t')[0], out var version))
                {
                    release = new AppVersionInfo
                    {
                        CurrentVersion = version.ToString(),
                        ReleaseDate = File.GetLastWriteTimeUtc(path).Date,
                        MinimumAgentSupported = version.ToString()
                    };
                    info = info == null || version > Version.Parse(info.CurrentVersion) ? release : info;
                }
                else if (release != null && pair[0].Trim().Equals("ReleaseDate", StringComparison.OrdinalIgnoreCase) && DateTime.TryParse(value, out var date))
                {
                    release.ReleaseDate = DateTime.SpecifyKind(date, DateTimeKind.Utc);
                }
                else if (release != null && pair[0].Trim().Equals("MinimumAgentSupported", StringComparison.OrdinalIgnoreCase) && Version.TryParse(value, out var min))
                {
                    release.MinimumAgentSupported = min.ToString();
                }
            }

            return info;
        }

        /// <summary>Creates the reference files a real cloud would already hold, when they are missing.</summary>
        private static void EnsureDefaults()
        {
            Directory.CreateDirectory(_folder);
            WriteIfMissing(AccountsFile, new List<StandInAccount>
            {
                new StandInAccount { UserName = "admin@example.com", Password = "admin-pass", PrincipalId = "5f0c2a9e-0001-4c1e-9b1a-admin0000001", FirstName = "Ada", LastName = "Admin", ContactNumber = "+1 555 0100" },
                new StandInAccount { UserName = "user@example.com", Password = "user-pass", PrincipalId = "5f0c2a9e-0002-4c1e-9b1a-user00000002", FirstName = "Uma", LastName = "User", ContactNumber = "+1 555 0101" }
            });
            WriteIfMissing(SymptomCodesFile, new List<Brimerel.ICSCommon.Model.SymptomCode.SymptomCode>
            {
                new Brimerel.ICSCommon.Model.SymptomCode.SymptomCode
                {
                    MaterialId = "EXAMPLE-MATERIAL",
                    SymptomCodes = new List<Brimerel.ICSCommon.Model.SymptomCode.SymptomCodeItem>
                    {
                        new Brimerel.ICSCommon.Model.SymptomCode.SymptomCodeItem { Code = "S100", Description = "Instrument does not start" },
                        new Brimerel.ICSCommon.Model.SymptomCode.SymptomCodeItem { Code = "S200", Description = "Calibration fails" },
                        new Brimerel.ICSCommon.Model.SymptomCode.SymptomCodeItem { Code = "S300", Description = "Vacuum error" }
                    }
                }
            });
            WriteIfMissing(RiskyExtensionsFile, new List<string> { ".exe", ".bat", ".cmd", ".com", ".msi", ".ps1", ".vbs", ".js", ".jar", ".scr", ".dll" });
            var manifest = PathOf(ReleaseManifestPath);
            if (!File.Exists(manifest))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(manifest));
                var current = typeof(StandInCloud).Assembly.GetName().Version;
                File.WriteAllLines(manifest, new[]
                {
                    current.ToString(),
                    "ReleaseDate=" + DateTime.UtcNow.ToString("yyyy-MM-dd"),
                    "MinimumAgentSupported=1.0.0.0"
                });
            }
        }

        private static void WriteIfMissing(string file, object value)
        {
            if (!File.Exists(PathOf(file)))
            {
                Save(file, value);
            }
        }
    }
}
