/*
 * Autofac wiring and start-up for the TNG instrument. One DeviceCommunicationManager is registered
 * per DeviceDiType, keyed by that type under both of its interfaces, so the invoker and the
 * manager for a type are the same singleton; factories resolve them by type.
 * TngConfigurationBootstrap sets the shared DeviceCommunicationType.DeviceType from the TNGUrl
 * setting, then builds the event logic so that it subscribes after the type is set.
 * SignatureEventSource forwards each signature event to its subscribers and hands signature data
 * to the processing manager.
 */
using System;
using System.Configuration;
using Autofac;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.ICSCommon.Model.Signatures;

namespace Agent.InstrumentConfigReporter
{
    /// <summary>Registers the TNG instrument side: one communication manager per device kind, signature events.</summary>
    public class TngConfigurationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TngConfigurationBootstrap>().As<ITngConfigurationBootstrap>().SingleInstance();

            // the invoker and the communication manager of a device kind are one object: what the webhooks invoke
            // comes back as that device's OnServerEvent
            foreach (DeviceDiType deviceType in Enum.GetValues(typeof(DeviceDiType)))
            {
                var key = deviceType;
                builder.Register(c => new DeviceCommunicationManager(key, c.Resolve<IProgressNotifier>()))
                    .Keyed<IDeviceCommunicationManager>(key)
                    .Keyed<IDeviceEventInvoker>(key)
                    .SingleInstance();
            }

            // Resolves on each call through the captured component context, so the same key always
            // returns the same singleton.
            builder.Register<Func<DeviceDiType, IDeviceCommunicationManager>>(c =>
            {
                var context = c.Resolve<IComponentContext>();
                return deviceType => context.ResolveKeyed<IDeviceCommunicationManager>(deviceType);
            });
            builder.Register<Func<DeviceDiType, IDeviceEventInvoker>>(c =>
            {
                var context = c.Resolve<IComponentContext>();
                return deviceType => context.ResolveKeyed<IDeviceEventInvoker>(deviceType);
            });
            builder.RegisterType<SignatureEventSource>().As<ISignatureEventSource>().SingleInstance();
        }
    }

    /// <summary>The TNG instrument is the device when the agent knows its REST API (app setting TNGUrl).</summary>
    public class TngConfigurationBootstrap : ITngConfigurationBootstrap
    {
        private readonly Lazy<ITNGEventLogic> _tngEventLogic;
        private readonly IProgressNotifier _progressNotifier;

        public TngConfigurationBootstrap(Lazy<ITNGEventLogic> tngEventLogic, IProgressNotifier progressNotifier)
        {
            _tngEventLogic = tngEventLogic;
            _progressNotifier = progressNotifier;
        }

        public static DeviceDiType DetectDeviceType()
        {
            // A missing or non-absolute TNGUrl gives None; any absolute URI, whatever its scheme,
            // gives TNG.
            return Uri.TryCreate(ConfigurationManager.AppSettings["TNGUrl"] ?? string.Empty, UriKind.Absolute, out _)
                ? DeviceDiType.TNG
                : DeviceDiType.None;
        }

        public void LoadTngDeviceInfo()
        {
            // DeviceType must be set before the event logic's Value is read; the Lazy delays its
            // construction until after this assignment.
            DeviceCommunicationType.DeviceType = DetectDeviceType();
            _progressNotifier.RaiseNotifyLogOnly("TNG", "Device type: " + DeviceCommunicationType.DeviceType);
            // built now, so it takes the communication manager of this device type
            _tngEventLogic.Value.InitializeServerEventSubscription();
        }
    }

    /// <summary>The instrument's events (webhooks) handed to the subscribers of its OnServerEvent.</summary>
    public class DeviceCommunicationManager : IDeviceCommunicationManager, IDeviceEventInvoker
    {
        private readonly IProgressNotifier _progressNotifier;

        public DeviceCommunicationManager(DeviceDiType deviceType, IProgressNotifier progressNotifier)
        {
            DeviceType = deviceType;
            _progressNotifier = progressNotifier;
        }

        public DeviceDiType DeviceType { get; }

        public event EventHandler<ServerEventArgs> OnServerEvent;

        public void Invoke(string eventName, object payload)
        {
            _progressNotifier.RaiseNotifyLogOnly("TNG", $"{DeviceType} event {eventName}");
            // With no subscribers the event is only logged. Handlers run synchronously on the
            // invoking thread, so an exception from a handler reaches Invoke's caller.
            OnServerEvent?.Invoke(this, new ServerEventArgs(eventName, payload));
        }
    }

    /// <summary>Signatures from the instrument: stored and sent by the signature processing; subscribers see every event.</summary>
    public class SignatureEventSource : ISignatureEventSource
    {
        private readonly Lazy<ISignatureProcessingManager> _signatureProcessingManager;
        private readonly IProgressNotifier _progressNotifier;

        public SignatureEventSource(Lazy<ISignatureProcessingManager> signatureProcessingManager, IProgressNotifier progressNotifier)
        {
            _signatureProcessingManager = signatureProcessingManager;
            _progressNotifier = progressNotifier;
        }

        public event EventHandler<ServerEventArgs> OnSignatureEvent;

        public void InvokeSignatureEvent(string eventName, object payload)
        {
            // Subscribers are called first, for every payload, including those without signature
            // data.
            OnSignatureEvent?.Invoke(this, new ServerEventArgs(eventName, payload));
            switch (payload)
            {
                // A signature response with null Data falls to default and is logged as having no
                // signature.
                case TngSignatureResponse signature when signature.Data != null:
                    // The packet and its secret go to the processing manager together; its result
                    // is only logged.
                    var sent = _signatureProcessingManager.Value.ProcessSignature(new SignaturePacketWrapper { SignaturePacket = signature.Data, Secret = signature.Secret });
                    _progressNotifier.RaiseNotifyLogOnly("Signature", $"{eventName}: signature stored, sent: {sent}");
                    break;
                case TngSessionCompletedResponse session:
                    _progressNotifier.RaiseNotifyLogOnly("Signature", $"{eventName}: signature session {session.Id} completed");
                    break;
                default:
                    _progressNotifier.RaiseNotifyLogOnly("Signature", $"{eventName}: no signature in the event");
                    break;
            }
        }
    }
}
