/*
 * Runs one agent self-update at a time on a background task. It reads the release manifest,
 * compares the newest listed version with the installed one, and only when the listed one is newer
 * downloads, verifies and launches the installer. Two integer flags, switched with Interlocked and
 * Volatile, mark the checking and applying phases, and both are cleared when the run ends. Each
 * stage is reported through OnUpgradeStatusChanged, with the released version once it is known,
 * and a failure names the stage it happened in. GetCloudVersion reads the manifest synchronously
 * without touching the flags.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Brimerel.Agent.CheckForUpdates.Logic
{
    /// <summary>
    /// Self-updater. The release manifest (IAgentUpdaterPaths.ReleasesManifestUrl, http(s):// or file://) lists
    /// one release per line: "&lt;version&gt; [&lt;SHA-256 of the installer&gt;]"; empty lines and lines starting with
    /// '#' are skipped, "Version=3.3.0" is read as well. The highest version is the released one; its installer
    /// (AgentInstallerUrl) is downloaded into DownloadInstallerPath(env, version) and then run.
    /// </summary>
    public class UpdateManager : IUpdateManager
    {
        public const string InstallerFileName = "BrimerelAlmanacAgentInstaller.exe";

        private readonly ICheckForUpdatesLogger _logger;
        private readonly IAgentUpdaterPaths _paths;
        /// <summary>
        /// The flags are ints, not bools, so Interlocked.CompareExchange can claim them atomically;
        /// 0 means clear and 1 means set.
        /// </summary>
        private int _isChecking;
        private int _isApplying;

        public UpdateManager(ICheckForUpdatesLogger logger, IAgentUpdaterPaths paths)
        {
            _logger = logger;
            _paths = paths;
        }

        public event Action<UpgradeStatusEventArgs, string> OnUpgradeStatusChanged;

        public bool IsCheckingForUpdates => Volatile.Read(ref _isChecking) != 0;

        public bool IsApplyingUpdate => Volatile.Read(ref _isApplying) != 0;

        public Version GetCloudVersion()
        {
            return ReadLatestRelease().Item1;
        }

        public void CheckForWixUpdates(UpdaterArgs args)
        {
            // Claiming _isChecking with CompareExchange lets only one caller start a run; a
            // concurrent caller sees 1, logs and returns.
            if (IsApplyingUpdate || Interlocked.CompareExchange(ref _isChecking, 1, 0) != 0)
            {
                _logger.Info("An update is already being checked for or applied.");
                return;
            }
            Task.Run(() => RunUpdate(args));
        }

        private void RunUpdate(UpdaterArgs args)
        {
            // The current stage is tracked so that the failure message names where the run
            // stopped, for example "DownloadingInstaller: " followed by the exception message.
            var status = UpdateToWixStatus.CheckingForUpdates;
            Version cloudVersion = null;
            try
            {
                Raise(status, null, null);
                var release = ReadLatestRelease();
                cloudVersion = release.Item1;
                // A missing installed version is treated as 0.0, which is normalized to 0.0.0, so
                // any listed release counts as newer.
                var installedVersion = Normalize(args.InstalledVersion ?? new Version(0, 0));
                _logger.Info($"Installed version {installedVersion}, released version {cloudVersion}.");
                // An equal or older release ends the run here, and the finally block still clears
                // the checking flag.
                if (cloudVersion.CompareTo(installedVersion) <= 0)
                {
                    _logger.Info("The agent is up to date.");
                    Raise(UpdateToWixStatus.NoUpdateAvailable, cloudVersion, null);
                    return;
                }

                // Applying is set before checking is cleared, so there is no moment when both read
                // as idle and a second run could start.
                Volatile.Write(ref _isApplying, 1);
                Volatile.Write(ref _isChecking, 0);
                args.UpdateInProgressChanged?.Invoke(true);

                status = UpdateToWixStatus.DownloadingInstaller;
                Raise(status, cloudVersion, null);
                var installer = DownloadInstaller(args.Environment, cloudVersion, release.Item2);

                status = UpdateToWixStatus.RunningInstaller;
                Raise(status, cloudVersion, null);
                _logger.Info($"Running installer {installer} {args.InstallerArguments}", true);
                InstallerLauncher.Run(installer, args.InstallerArguments, Path.Combine(_paths.UpdatesPath, "InstallerRuns.log"));

                Raise(UpdateToWixStatus.Completed, cloudVersion, null);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Agent update failed while {status}.");
                Raise(UpdateToWixStatus.Failed, cloudVersion, $"{status}: {ex.GetBaseException().Message}");
            }
            finally
            {
                // The host is told false only if it was told true earlier, which happens only once
                // a newer release was found.
                if (IsApplyingUpdate)
                {
                    args.UpdateInProgressChanged?.Invoke(false);
                }
                Volatile.Write(ref _isApplying, 0);
                Volatile.Write(ref _isChecking, 0);
            }
        }

        /// <summary>The highest release of the manifest and the installer's SHA-256 given with it (or null).</summary>
        private Tuple<Version, string> ReadLatestRelease()
        {
            string manifest;
            using (var client = new WebClient())
            {
                manifest = client.DownloadString(_paths.ReleasesManifestUrl);
            }

            Tuple<Version, string> latest = null;
            foreach (var line in manifest.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var tokens = line.Split(new[] { ' ', '\t', ',', ';', '=' }, StringSplitOptions.RemoveEmptyEntries);
                Version version = null;
                foreach (var token in tokens)
                {
                    // Version.TryParse needs at least major.minor, so tokens such as "Version" or
                    // a lone "3" are skipped. In "Version=3.3.0" the first token fails and 3.3.0
                    // is taken.
                    if (Version.TryParse(token, out version))
                    {
                        break;
                    }
                }
                if (version == null)
                {
                    continue;
                }
                // Any token of exactly 64 hex digits is taken as the installer hash. A line
                // without one gives null, and no hash check is done for that release.
                var hash = tokens.FirstOrDefault(t => t.Length == 64 && t.All(Uri.IsHexDigit));
                version = Normalize(version);
                // Versions are normalized before comparing, so 3.3 and 3.3.0 are equal. Because
                // the test is strictly greater, the first of equal lines wins and keeps its hash.
                if (latest == null || version.CompareTo(latest.Item1) > 0)
                {
                    latest = Tuple.Create(version, hash);
                }
            }

            if (latest == null)
            {
                throw new InvalidDataException($"The release manifest {_paths.ReleasesManifestUrl} names no version.");
            }
            return latest;
        }

        private string DownloadInstaller(string environment, Version version, string expectedHash)
        {
            var folder = _paths.DownloadInstallerPath(environment, version.ToString());
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, InstallerFileName);
            // The download goes to a .part file that is renamed only after the hash check, so a
            // failed or rejected download never replaces the file at the final name.
            var partial = target + ".part";
            _logger.Info($"Downloading {_paths.AgentInstallerUrl} to {target}");

            using (var response = WebRequest.Create(_paths.AgentInstallerUrl).GetResponse())
            using (var source = response.GetResponseStream())
            using (var file = File.Create(partial))
            {
                var buffer = new byte[81920];
                // ContentLength is -1 when the server sends no length, and the total > 0 test then
                // turns progress logging off.
                long total = response.ContentLength, done = 0;
                int read, lastTenth = 0;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    file.Write(buffer, 0, read);
                    done += read;
                    // Progress is logged once per new tenth. With 1,000,000 total bytes and
                    // 250,000 done, 250,000*10/1,000,000 = 2, which exceeds the last tenth of 0,
                    // so 20% is logged and 2 becomes the last tenth.
                    if (total > 0 && done * 10 / total > lastTenth)
                    {
                        lastTenth = (int)(done * 10 / total);
                        _logger.Diagnostic($"Downloaded {lastTenth * 10}% of the installer ({done} of {total} bytes).");
                    }
                }
            }

            if (expectedHash != null)
            {
                string actual;
                using (var sha = SHA256.Create())
                using (var file = File.OpenRead(partial))
                {
                    // BitConverter gives hyphenated uppercase hex. Removing the hyphens and
                    // comparing case-insensitively matches a manifest hash written in either case.
                    actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                }
                if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(partial);
                    throw new InvalidDataException($"The downloaded installer's SHA-256 {actual} is not the released {expectedHash}.");
                }
            }

            // File.Move throws when the destination exists, so an installer left at this path by
            // an earlier run for the same version is removed first.
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(partial, target);
            return target;
        }

        private void Raise(UpdateToWixStatus status, Version cloudVersion, string error)
        {
            OnUpgradeStatusChanged?.Invoke(new UpgradeStatusEventArgs(status, cloudVersion), error);
        }

        // 3.3 -> 3.3.0 and 3.3.0.0 -> 3.3.0, so that versions compare like the agent's three-part version.
        private static Version Normalize(Version version)
        {
            return version.Revision > 0
                ? version
                : new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
        }
    }
}
