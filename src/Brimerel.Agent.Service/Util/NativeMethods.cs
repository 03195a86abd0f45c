using System.Runtime.InteropServices;

namespace Brimerel.Agent.Service.Util
{
    /// <summary>
    /// native method to be used, mainly for power management
    /// </summary>
    internal static class NativeMethods
    {
        // Import SetThreadExecutionState Win32 API
        // https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-setthreadexecutionstate
        // Minimum supported OS Windows XP [desktop apps | UWP apps] 
        // Minimum supported server Windows Server 2003 [desktop apps | UWP apps] 
        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
        public static extern uint SetThreadExecutionState(uint esFlags);

        //ES_CONTINUOUS        // flag informs the system that the state should be continuous until the next call to the SetThreadExecutionState function.
        public const uint ES_CONTINUOUS = 0x80000000;

        //ES_SYSTEM_REQUIRED   // flag forces the system to be in the working state by resetting the system idle timer.
        public const uint ES_SYSTEM_REQUIRED = 0x00000001;

        //ES_DISPLAY_REQUIRED  // flag forces the display to be switched on.
        public const uint ES_DISPLAY_REQUIRED = 0x00000002;
    }
}
