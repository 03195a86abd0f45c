/*
 * Reports whether the agent is busy by combining upload, bundle generation and acquisition
 * activity into AgentServiceState flags. A timer started in the constructor polls this state every
 * minute and raises OnChangeOfIsBusy with false whenever the agent is found idle. The state comes
 * from static flags and shared singletons, so each call reflects the moment it runs.
 */
using Agent.InstrumentConfigReporter.Acquisition;
using System;
using System.Threading;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Logic.FileUpload;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Logic
{
    public class AgentServiceStateManager : IAgentServiceStateManager
    {
        private TimeSpan _dueTime = TimeSpan.FromMinutes(1);
        private TimeSpan _period = TimeSpan.FromMinutes(1);
        private AcquisitionServiceClient _acquisitionClient;
        private Timer _timer;

        public event EventHandler<bool> OnChangeOfIsBusy;



        public AgentServiceStateManager()
        {
            _acquisitionClient = AcquisitionServiceClient.GetInstance();
            // The first check runs one minute after construction, then every minute on a
            // thread-pool thread; the event fires on every idle tick, not only when the state
            // changes.
            this._timer = new System.Threading.Timer(CheckIsBusy, null, this._dueTime, this._period);
        }

        private void CheckIsBusy(object state)
        {
            if(!GetIsBusyStatus())
            {
                OnChangeOfIsBusy?.Invoke(this, false);
            }
        }

        public bool GetIsBusyStatus()
        {
            // Compares the combined flag value with IsGenerating numerically, so any combination
            // containing IsGenerating or a flag with a larger value counts as busy.
            if (GetAgentServiceState() < (int)AgentServiceState.IsGenerating)
                return false;
            else
                return true;
        }

        public int GetAgentServiceState()
        {
            var agentServiceState = AgentServiceState.NotBusy;

            if (CloudUploaderInstance.Instance != null)
            {
                if (CloudUploaderInstance.Instance.IsUploadRunning())
                {
                    agentServiceState |= AgentServiceState.IsUploading;
                }
            }

            if (IAConstants.IsServiceBundleGenerationInProgess || IAConstants.IsShareFileWithServiceGenerationInProgress)
            {
                agentServiceState |= AgentServiceState.IsGenerating;
            }

            if(IAConstants.IsSharewithServiceServiceBundleUploadInProgress || IAConstants.IsServiceBundleUploadInProgess)
            {
                agentServiceState |= AgentServiceState.IsUploadingSB;
            }

            // The sequence queue is queried only while the acquisition client reports a
            // connection; any exception from it is swallowed, leaving IsAcquiring unset for this
            // call.
            if (_acquisitionClient != null && _acquisitionClient.IsConnected)
            {
                try
                {
                    if (_acquisitionClient.GetSequenceQueue().Length > 0)
                    {
                        agentServiceState |= AgentServiceState.IsAcquiring;
                    }
                }
                catch (Exception)
                {
                }
            }
            return (int)agentServiceState;
        }

        public void Dispose()
        {
            // Nulling the field lets a second Dispose pass through the null check without error.
            _timer?.Dispose();
            _timer = null;
        }


    }
}
