namespace Brimerel.Agent.Service.Util
{
    /// <summary>
    /// Provides methods to manage system behaviour during task execution.
    /// </summary>
    /// <see cref="https://msdn.microsoft.com/en-us/library/windows/desktop/aa373208(v=vs.85).aspx"/>
    public static class SystemSleepBehaviour
    {
        /// <summary>
        /// Informs the system that it is in use, resetting the system idle timeout
        /// </summary>
        public static void PreventSleep()
        {
            // SetThreadExecutionState applies per thread. With ES_CONTINUOUS the request lasts
            // until that thread makes another call or exits, so AllowSleep must run on the same
            // thread.
            NativeMethods.SetThreadExecutionState(
                NativeMethods.ES_CONTINUOUS | NativeMethods.ES_SYSTEM_REQUIRED);

        }

        /// <summary>
        /// Informs the system that the state being set should remain in effect until the next call that uses ES_CONTINUOUS and one of the other state flags is cleared. 
        /// </summary>
        public static void PreventMonitorOff()
        {
            NativeMethods.SetThreadExecutionState(
                NativeMethods.ES_CONTINUOUS | NativeMethods.ES_DISPLAY_REQUIRED);
        }

        /// <summary>
        ///  combination of ES_DISPLAY_REQUIRED and ES_SYSTEM_REQUIRED
        /// </summary>
        public static void PreventSleepAndMonitorOff()
        {
            NativeMethods.SetThreadExecutionState(
                NativeMethods.ES_CONTINUOUS | NativeMethods.ES_SYSTEM_REQUIRED | NativeMethods.ES_DISPLAY_REQUIRED);
        }

        /// <summary>
        /// Enables the system to sleep.
        /// </summary>
        public static void AllowSleep()
        {
            // ES_CONTINUOUS alone clears the system and display requirements this thread set
            // earlier.
            NativeMethods.SetThreadExecutionState(NativeMethods.ES_CONTINUOUS);
        }
    }
}
