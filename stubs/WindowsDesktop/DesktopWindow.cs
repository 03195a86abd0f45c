// Stand-in for bringing a program's window to the front (user32 SetForegroundWindow on the process's main window),
// a Windows desktop call with no counterpart here: it only tells whether such a process runs.
using System.Diagnostics;

namespace Brimerel.Agent.Service.WindowsDesktop
{
    internal static class DesktopWindow
    {
        public static bool BringToFront(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
            {
                process.Dispose();
            }
            return processes.Length > 0;
        }
    }
}
