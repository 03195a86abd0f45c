using Brimerel.Agent.Service.Startup;

namespace Brimerel.Agent.Service
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TopshelfManager.Run();
        }
    }
}
