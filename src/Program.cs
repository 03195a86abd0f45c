using System;
using Brimerel.Agent.Service.Startup;

namespace Brimerel.Agent.Service
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TopshelfManager.Run();
            // As a stopped service's host process does, end here even while work threads (uploads) still run.
            Environment.Exit(Environment.ExitCode);
        }
    }
}
