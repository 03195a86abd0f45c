using System.Data.SQLite;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.Service.Contracts.SqLite;

namespace Agent.InstrumentConfigReporter.Dal
{
    /// <summary>The id of the last remote (DeviceConnect) command seen; -1 after unregister.</summary>
    public class LocalLastSeenCommandDal : CommandStateDalBase, ILocalLastSeenCommandDal
    {
        public LocalLastSeenCommandDal(SQLiteConnection connection) : base(connection, "LastSeenCommand")
        {
        }
    }
}
