using System;
using System.Collections.Generic;
using Brimerel.Adapt.Signature.Contracts;
using Brimerel.Adapt.Signature.Contracts.Signature;

namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    // Kinds of locally attached instrument with their own communication (key of the keyed factories).
    public enum DeviceDiType
    {
        None = 0,
        TNG
    }

    public static class DeviceCommunicationType
    {
        // The configured device kind; set when the instrument is detected at start-up.
        public static DeviceDiType DeviceType { get; set; } = DeviceDiType.TNG;
    }

    // Hands an event received from the instrument (webhook) to the device's communication manager.
    public interface IDeviceEventInvoker
    {
        void Invoke(string eventName, object payload);
    }

    // Electronic-signature events from the instrument.
    public interface ISignatureEventSource
    {
        void InvokeSignatureEvent(string eventName, object payload);
    }

    public interface IDeviceCommunicationManager
    {
        event EventHandler<ServerEventArgs> OnServerEvent;
    }

    public class ServerEventDetail
    {
        public string EventName { get; set; }
        public object ServerResponse { get; set; }
    }

    public class ServerEventArgs : EventArgs
    {
        public ServerEventArgs()
        {
        }

        public ServerEventArgs(string eventName, object serverResponse)
        {
            ServerEventDetail = new ServerEventDetail { EventName = eventName, ServerResponse = serverResponse };
        }

        public ServerEventDetail ServerEventDetail { get; set; }
    }

    // Body of the TNG "SessionComplete" webhook (calibration, boot-up, signature sessions).
    public class TngSessionCompletedResponse
    {
        public string Id { get; set; }
        // "SignatureComplete", "Instrument Boot Up", or a CalibrationCategory name
        public string SessionType { get; set; }
        public DateTime TimeStart { get; set; }
        public DateTime TimeEnd { get; set; }
        public string SoftwareVersion { get; set; }
        public List<TngCalibrationResult> Results { get; set; } = new List<TngCalibrationResult>();
    }

    public class TngCalibrationResult
    {
        public string Name { get; set; }
        public DateTime TimeEnd { get; set; }
        public string Type { get; set; }
        public string Result { get; set; }
        public string Polarity { get; set; }
        public bool IsCheckOnly { get; set; }
    }

    public class TngSignatureResponse
    {
        public SignaturePacket Data { get; set; }
        public string Secret { get; set; }
    }

    // Body of the TNG "ServiceBundleCompleted" webhook; only forwarded to the device's invoker.
    public class ServiceBundleCompletedResponse
    {
        public string Id { get; set; }
    }
}
