// Stand-in for running the downloaded Windows (WiX) installer of the agent, which cannot run here: the request
// (time, installer, arguments, size) is appended as one line to a record file, and nothing is installed.
using System;
using System.IO;

namespace Brimerel.Agent.CheckForUpdates.Logic
{
    internal static class InstallerLauncher
    {
        public static void Run(string installerPath, string arguments, string recordFile)
        {
            if (!File.Exists(installerPath))
            {
                throw new FileNotFoundException("Installer not found", installerPath);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(recordFile));
            File.AppendAllText(recordFile, string.Join("\t", DateTime.UtcNow.ToString("o"), installerPath,
                arguments ?? "", new FileInfo(installerPath).Length + " bytes") + Environment.NewLine);
        }
    }
}
