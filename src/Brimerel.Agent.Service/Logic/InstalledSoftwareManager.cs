/*
 * Detects changes to the vendor's installed software by reading three 32-bit registry locations
 * under HKEY_LOCAL_MACHINE and comparing the result with the list stored in the local agent
 * database. Differences are reported as an instrument event. A timer and a registry watcher call
 * CheckForNewInstalledSoftware; watcher calls are merged into one check 60 seconds later through a
 * shared flag. A check runs only when an instrument token exists. It collects programs, sets two
 * compatibility flags on RealTimeChroMonitor, builds a change list, queues and synchronizes an
 * event through UpdateDb, then replaces the stored list if anything differed.
 */
namespace Brimerel.Agent.Service.Logic
{
    using Microsoft.Win32;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using global::Agent.InstrumentConfigReporter.Acquisition;
    using Brimerel.Agent.Service.Contracts.Logic;
    using Brimerel.Agent.Service.Contracts.SqLite;
    using Brimerel.Agent.Service.Model.SqliteModel;
    using Brimerel.Agent.Service.Model.Util;
    using Brimerel.Agent.Service.Util;
    using Brimerel.ICSCommon.Model.Inst;

    public class InstalledSoftwareManager : IInstalledSoftwareManager
    {
        private readonly ILocalAgentDb _localAgentDb;
        /// <summary>
        /// True while a delayed, watcher-triggered check is pending; the delayed task clears it in
        /// its finally block.
        /// </summary>
        private bool _checkForInstalledSoftwareRequested;
        public const string EventSourceSystemChecker = "Software";
        /// <summary>
        /// Order matters. The third entry is the key whose Installer subkeys are skipped and whose
        /// special-cased product is read from its own path. Keys earlier in the list also win when
        /// two keys yield entries with equal Display() text.
        /// </summary>
        public List<string> InstalledSoftwareRegistryKeys { get; set; }

        public InstalledSoftwareManager(ILocalAgentDb localAgentDb)
        {
            this._localAgentDb = localAgentDb;
            this.InstalledSoftwareRegistryKeys = new List<string>
                {
                    @"SOFTWARE\Wow6432Node\Brimerel Scientific\Installed Version Info",
                    @"SOFTWARE\Wow6432Node\BrimerelFisher",
                    @"SOFTWARE\Wow6432Node\Brimerel",
                };
        }

        /// <summary>
        /// Collects entries from each key in order into a fresh list. On any exception it keeps the
        /// partial list gathered so far and sets ErrorMessage instead of rethrowing;
        /// CheckForInstalledSoftwareHelper stops when IsSuccess is false.
        /// </summary>
        public InstalledPrograms CollectBrimerelInstalledPrograms()
        {
            var installedPrograms = new InstalledPrograms();

            try
            {
                installedPrograms.InstalledBrimerelPrograms = new List<LocalInstalledSoftware>();
                foreach (var registryKey in this.InstalledSoftwareRegistryKeys)
                {
                    CollectBrimerelProgramsAndVersions(registryKey, installedPrograms);
                }

                // Runs after all keys are read, so name pairs found under different keys are
                // handled too.
                RemoveDuplicates(installedPrograms);
            }
            catch (System.Exception e)
            {
                ProgressNotifier.Instance.RaiseNotifyError(EventSourceSystemChecker, e, "Permissions prevented collecting Installed Program List", nameof(this.CollectBrimerelInstalledPrograms));
                installedPrograms.ErrorMessage = "Unable to retrieve Installed Brimerel Programs. Error occurred: " + e.Message;
            }

            return installedPrograms;
        }

        /// <summary>
        /// For each of two products, removes the first entry with the vendor-prefixed name, but
        /// only when an entry with the plain name also exists. With both names listed, only the
        /// plain one remains; a prefixed entry on its own is kept.
        /// </summary>
        private void RemoveDuplicates(InstalledPrograms installedPrograms)
        {
            if (installedPrograms?.InstalledBrimerelPrograms == null)
            {
                return;
            }

            var swToDelete = installedPrograms.InstalledBrimerelPrograms.FirstOrDefault(m => m.SoftwareName == "Brimerel Xcalibur");
            if (swToDelete != null && installedPrograms.InstalledBrimerelPrograms.Any(m => m.SoftwareName == "Xcalibur"))
            {
                installedPrograms.InstalledBrimerelPrograms.Remove(swToDelete);
            }

            swToDelete = installedPrograms.InstalledBrimerelPrograms.FirstOrDefault(m => m.SoftwareName == "Brimerel mzVault");
            if (swToDelete != null && installedPrograms.InstalledBrimerelPrograms.Any(m => m.SoftwareName == "mzVault"))
            {
                installedPrograms.InstalledBrimerelPrograms.Remove(swToDelete);
            }
        }

        private void CollectBrimerelProgramsAndVersions(string registryBase, InstalledPrograms installedPrograms)
        {
            // OpenSubKey returns null for a missing key, so an absent location is skipped without
            // error.
            using (var softwareKey = Registry.LocalMachine.OpenSubKey(registryBase))
            {
                if (softwareKey != null)
                {
                    foreach (var subkeyName in softwareKey.GetSubKeyNames())
                    {
                        var isw = new LocalInstalledSoftware
                        {
                            Company = "Brimerel",
                            SoftwareName = subkeyName,
                        };

                        // some values we don't want to collect
                        if (registryBase == this.InstalledSoftwareRegistryKeys[2] && subkeyName.Contains("Installer"))
                        {
                            // The Installer filter applies only to the third configured key; the
                            // same subkey names under the other keys are collected normally.
                            continue;
                        }

                        // The special-cased product's version comes from the ProductVersion value
                        // under its 7\Core Components subkeys. If either subkey is missing,
                        // nothing is added; if the value is missing, the entry is added without a
                        // version.
                        if (registryBase == this.InstalledSoftwareRegistryKeys[2] && subkeyName.Contains("Chromeleon"))
                        {
                            using (var chromeSw = softwareKey.OpenSubKey(subkeyName))
                            {
                                using (var version = chromeSw.OpenSubKey("7"))
                                {
                                    var coreComponents = version?.OpenSubKey("Core Components");
                                    if (coreComponents != null)
                                    {
                                        var major = coreComponents.GetValue("ProductVersion");

                                        if (major != null)
                                        {
                                            isw.Version = major.ToString(); // e.g. 7.3.X or 7.2.SR2
                                        }

                                        if (!installedPrograms.InstalledBrimerelPrograms.Any(m => m.Display() == isw.Display()))
                                        {
                                            installedPrograms.InstalledBrimerelPrograms.Add(isw);
                                        }
                                    }
                                }
                            }

                            // Skips the generic handling below, so this product is never recorded
                            // from its version subkeys.
                            continue;
                        }

                        using (var sw = softwareKey.OpenSubKey(subkeyName))
                        {
                            if (sw != null)
                            {
                                var subkeys = sw.GetSubKeyNames();
                                if (subkeys.Length > 0)
                                {
                                    // The last name in the order GetSubKeyNames returns is taken
                                    // as the version, and that subkey is opened for the install
                                    // date; for subkeys 4.0 and 5.0 returned in that order the
                                    // version is 5.0.
                                    isw.Version = subkeys.Last(); // 1.2, 4.0 and 5.0

                                    // get installation date
                                    using (var ver = sw.OpenSubKey(isw.Version))
                                    {
                                        var installDate = ver.GetValue("Install Date");
                                        if (installDate != null)
                                        {
                                            isw.InstalledDate = installDate.ToString();
                                        }

                                        // Entries are deduplicated by Display() text, so the first
                                        // key yielding a given text wins and later identical
                                        // entries are dropped.
                                        if (!installedPrograms.InstalledBrimerelPrograms.Any(m => m.Display() == isw.Display()))
                                        {
                                            installedPrograms.InstalledBrimerelPrograms.Add(isw);
                                        }
                                    }
                                }
                                else
                                {
                                    // Without version subkeys, a Version value on the product key
                                    // itself is used; the entry is kept even when that value is
                                    // absent.
                                    var version = sw.GetValue("Version");
                                    if (version != null)
                                    {
                                        isw.Version = version.ToString();
                                    }

                                    if (!installedPrograms.InstalledBrimerelPrograms.Any(m => m.Display() == isw.Display()))
                                    {
                                        installedPrograms.InstalledBrimerelPrograms.Add(isw);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// check for new installed software (timer and registry watcher)
        /// </summary>
        public void CheckForNewInstalledSoftware(bool triggeredByRegistryWatcher = false)
        {
            // While a delayed check is pending, any call returns immediately, including a timer
            // call, since the pending check covers it.
            if (this._checkForInstalledSoftwareRequested)
            {
                // some new change requests another check in 60 secs, so no need to do it in this timer
                return;
            }

            if (triggeredByRegistryWatcher)
            {
                // The flag is set before the delay is scheduled, so further watcher events in the
                // next 60 seconds are absorbed.
                this._checkForInstalledSoftwareRequested = true;

                // regedit creates a lot of update and then checks for installed software to often -> wait 60 secs and do one check
                Task.Delay(60000).ContinueWith(_ =>
                {
                    try
                    {
                        this.CheckForInstalledSoftwareHelper();
                    }
                    finally
                    {
                        // Cleared in finally so that a check which throws does not block every
                        // later check.
                        this._checkForInstalledSoftwareRequested = false;
                    }
                });
            }
            else
            {
                // Timer calls run the check synchronously on the calling thread.
                this.CheckForInstalledSoftwareHelper();
            }
        }

        /// <summary>
        /// Runs one full comparison. Any exception is logged and swallowed; if it is thrown before
        /// ReplaceAll, the stored list stays as it was.
        /// </summary>
        private void CheckForInstalledSoftwareHelper()
        {
            var isSoftwareChangedOrNew = false;
            try
            {
                // only do it if it got an instrument registration
                if (!ICAgentSettingsInstance.HasToken())
                {
                    // Without a token nothing is collected or stored, so changes made while
                    // unregistered are reported on the first check after a token exists.
                    return;
                }

                var installedPrograms = this.CollectBrimerelInstalledPrograms();

                if (!installedPrograms.IsSuccess)
                {
                    // got an error on installed software -> notize this issue
                    ProgressNotifier.Instance.RaiseNotify(
                        EventSourceSystemChecker,
                        "Checking for changes to installed software failed: " + installedPrograms.Display(),
                        ProgressNotifyColor.Red);
                    // The stored list is left untouched, so a partial collection is never saved
                    // and the next check compares against the last good list.
                    return;
                }

                // IsTraceFinder4_1Installed becomes true when any entry with the tested name has a
                // version containing 4.1, so 4.1.31 sets it and 5.0 clears it. A null version
                // gives false through the == true comparison.
                var currentInstalledSoftware = installedPrograms.InstalledBrimerelPrograms;

                // check if installed a TraceFinder 4.1 version -> set profile config change flag
                RealTimeChroMonitor.Instance.IsTraceFinder4_1Installed = currentInstalledSoftware.FirstOrDefault(m => m.SoftwareName == "TraceFinder" && m.Version?.Contains("4.1") == true) != null;

                // check if installed a XCalibur software or XCalmcm and check the real physical version installed -> set XCalibur4_0OrOlder flag
                var currentXcSw = currentInstalledSoftware.FirstOrDefault(m => m.SoftwareName == "Xcalibur");
                // The older-version flag comes from the Version value under the subkey named by
                // the collected version. It is left unchanged when that subkey is missing or has
                // no subkeys, and it is cleared below when no such entry exists.
                if (currentXcSw != null)
                {
                    using (var swKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Brimerel Scientific\Installed Version Info\Xcalibur"))
                    {
                        using (var xcVersion = swKey.OpenSubKey(currentXcSw.Version))
                        {
                            if (xcVersion != null && xcVersion.SubKeyCount > 0)
                            {
                                var version = xcVersion.GetValue("Version").ToString();
                                var oldVersion = new System.Version(4, 1);
                                System.Version parsedVersion;
                                var ok = System.Version.TryParse(version, out parsedVersion);

                                RealTimeChroMonitor.Instance.IsXCalibur4_0OrOlderVersionInstalled = !ok || parsedVersion < oldVersion;
                            }
                        }
                    }
                }
                else
                {
                    RealTimeChroMonitor.Instance.IsXCalibur4_0OrOlderVersionInstalled = false;
                }

                // get existing Software from Database
                var oldInstalledSoftware = this._localAgentDb.LocalInstalledSoftwareDal.Get();
                // Each stored entry is matched to the first current entry with the same name.
                var listOfChanges = new List<SoftwareChangeDetail>();

                foreach (var swLast in oldInstalledSoftware)
                {
                    // check what you have it in last version of installed software list
                    var swCurrent = currentInstalledSoftware.FirstOrDefault(m => m.SoftwareName == swLast.SoftwareName);

                    // A removal adds nothing to the event; it only forces the stored list to be
                    // replaced below.
                    if (swCurrent == null)
                    {
                        // software is not installed anymore -> count it as changed software (delete all software in this case and add back the existing one)
                        isSoftwareChangedOrNew = true;
                    }
                    else
                    {
                        // check if SW version has been changed
                        if (!string.IsNullOrEmpty(swCurrent.Version) && swCurrent.Version != swLast.Version)
                        {
                            // Recorded only when the current version is non-empty and differs,
                            // using the current entry's Display() text.
                            listOfChanges.Add(new SoftwareChangeDetail(SoftwareChangeType.Change, swCurrent.Display()));
                        }
                    }
                }

                foreach (var swCurrent in currentInstalledSoftware)
                {
                    // A name missing from the stored list counts as new only if it has a non-blank
                    // version; on the first run every versioned entry is new.
                    if (!string.IsNullOrWhiteSpace(swCurrent.Version) && oldInstalledSoftware.All(em => swCurrent.SoftwareName != em.SoftwareName))
                    {
                        AddListOfInstalledSoftware(swCurrent, listOfChanges);
                    }
                }

                // The stored count tells UpdateDb whether this is the first detection. Because
                // this runs before ReplaceAll, if queuing throws, the list is not replaced and the
                // same changes are reported on the next check.
                this.UpdateDb(listOfChanges, oldInstalledSoftware.Count);

                // Changes or a removal alone replace the whole stored list, and entries without a
                // version are stored too.
                if (listOfChanges.Count > 0 || isSoftwareChangedOrNew)
                {
                    // got a new software list -> remove all instaleld software and save the new list in Database
                    this._localAgentDb.LocalInstalledSoftwareDal.ReplaceAll(currentInstalledSoftware);
                }
            }
            catch (System.Exception e)
            {
                ProgressNotifier.Instance.RaiseNotifyError(EventSourceSystemChecker, e, "Error occurred in CheckForNewInstalledSoftware()", nameof(this.CheckForInstalledSoftwareHelper));
            }
        }

        /// <summary>
        /// Picks one of three display formats by name prefix, testing the first prefix before the
        /// second, and records the result as a NewSoftware change.
        /// </summary>
        private static void AddListOfInstalledSoftware(LocalInstalledSoftware swCurrent, List<SoftwareChangeDetail> listOfChanges)
        {
            // no last installed software found -> collect current installed software
            var sw = swCurrent.SoftwareName.StartsWith("Brimerel Compound Discoverer")
                         ? swCurrent.CDDisplay()
                         : swCurrent.SoftwareName.StartsWith("Proteome Discoverer") ? swCurrent.PDDisplay() : swCurrent.Display();

            listOfChanges.Add(new SoftwareChangeDetail(SoftwareChangeType.NewSoftware, sw));
        }

        private void UpdateDb(List<SoftwareChangeDetail> listOfChanges, int historySwCount)
        {
            // An empty change list queues nothing. Otherwise one event carries every change plus
            // the active user's name and principal id, which are null when no user is active.
            if (listOfChanges.Count > 0)
            {
                // got a software change, capture it as an instrument event to the cloud
                var e = new AddInstrumentEvent(EventCategory.SoftwareAndMetadata, ICAgentSettingsInstance.ActiveTfcUsername, ICAgentSettingsInstance.ActiveTfcPrincipalId)
                {
                    DetailSoftwareChangeEvent = new DetailSoftwareChangeEvent
                                                   {
                                                       SoftwareChangeDetails = listOfChanges,
                                                       FirstTimeDetectingSoftware = historySwCount == 0
                                                   }
                };
                // Inserted before TrySynchronize so the synchronization pass can include this
                // message.
                this._localAgentDb.BufferedMessageDal.InsertMessage(e);

                this._localAgentDb.SynchronizeManager.TrySynchronize(false);

                // With three changes on a first run the message reads: Previously installed
                // software detected. Number of changes detected: 3; later runs begin with New
                // instead.
                var firstTimeText = e.DetailSoftwareChangeEvent.FirstTimeDetectingSoftware ? "Previously" : "New";
                var msg = $"{firstTimeText} installed software detected. Number of changes detected: {e.DetailSoftwareChangeEvent.SoftwareChangeDetails.Count}";
                ProgressNotifier.Instance.RaiseNotify(EventSourceSystemChecker, msg, ProgressNotifyColor.Black);
            }
        }
    }
}
