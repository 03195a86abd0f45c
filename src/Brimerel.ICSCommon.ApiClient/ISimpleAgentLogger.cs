using System;

namespace Brimerel.ICSCommon.ApiClient
{
    /// <summary>
    /// Logger handed to the cloud clients (gateway, object store).
    /// </summary>
    public interface ISimpleAgentLogger
    {
        void Info(string msg);

        void Warn(string msg, Exception ex);

        void Error(string msg, Exception ex = null);
    }
}
