/*
 * Autofac module for the instrument-configuration side. It registers one singleton
 * SystemInstrumentConfigReporter per InstrumentSystemDiType value, keyed by that value. A factory
 * hands out either the keyed reporter or, before detection has run, a forwarding reporter that
 * resolves the keyed one on each call. The remaining services are singletons, so every consumer
 * shares one instance of each.
 */
using System;
using Autofac;
using Agent.InstrumentConfigReporter.Acquisition;
using Agent.InstrumentConfigReporter.Chromeleon_SII;
using Brimerel.Agent.InstrumentConfigReporter;
using Brimerel.Agent.InstrumentConfigReporter.FoundationManager;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter
{
    /// <summary>Registers the instrument-configuration side: system detection, reporters per system, status reports.</summary>
    public class InstrumentConfigurationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<InstrumentConfigurationBootstrap>().As<IInstrumentConfigurationBootstrap>().SingleInstance();

            foreach (InstrumentSystemDiType systemType in Enum.GetValues(typeof(InstrumentSystemDiType)))
            {
                // Each registration captures its own key; all the reporters share the single
                // IInstrumentConfigurationReporter.
                var key = systemType;
                builder.Register(c => new SystemInstrumentConfigReporter(key, c.Resolve<IInstrumentConfigurationReporter>(),
                        c.Resolve<Lazy<IDeviceConnectInstrumentState>>(), c.Resolve<IProgressNotifier>()))
                    .Keyed<IInstrumentConfigReporter>(key)
                    .SingleInstance();
            }

            // Components built before LoadInstrumentSystemType (e.g. the IStartable RegisterInstrumentManager) get a
            // reporter that follows the system type detected later.
            builder.Register<Func<InstrumentSystemDiType, IInstrumentConfigReporter>>(c =>
            {
                // The component context is resolved so that the returned function can still
                // resolve after this registration delegate has returned; the passed-in c is only
                // usable during that resolve.
                var context = c.Resolve<IComponentContext>();
                // IsLoaded is checked on each call of the factory, not once. A caller asking
                // before LoadInstrumentSystemType gets a CurrentSystemInstrumentConfigReporter
                // that ignores the requested type and follows InstrumentSystemType; later callers
                // get the keyed singleton for the type they ask for.
                return systemType => InstrumentConfigurationBootstrap.IsLoaded
                    ? context.ResolveKeyed<IInstrumentConfigReporter>(systemType)
                    : new CurrentSystemInstrumentConfigReporter(() => context.ResolveKeyed<IInstrumentConfigReporter>(InstrumentConfigSystem.InstrumentSystemType));
            });

            builder.RegisterType<KnownConfiguredManager>().As<IKnownConfiguredManager>().SingleInstance();
            builder.RegisterType<UpdateInstrumentConfiguredToCloud>().As<IUpdateInstrumentConfiguredToCloud>().SingleInstance();
            builder.RegisterType<InstrumentConfigurationReporter>().As<IInstrumentConfigurationReporter>().SingleInstance();
            builder.RegisterType<InstrumentStatusTimer>().As<IInstrumentStatusTimer>().SingleInstance();
            builder.RegisterType<AcquisitionListener>().As<IAcquisitionListener>().SingleInstance();
            builder.RegisterType<DeviceConnectInstrumentState>().As<IDeviceConnectInstrumentState>().SingleInstance();
            builder.RegisterType<CmSiiIntrumentConfigurationResponse>().As<ICmSiiIntrumentConfigurationResponse>().SingleInstance();
            builder.RegisterType<ChromeleonAccessorSignature>().As<IChromeleonAccessorSignature>().SingleInstance();
            builder.RegisterType<FoundationUpdateInstrumetStatusOnCloud>().As<IFoundationUpdateInstrumetStatusOnCloud>().SingleInstance();
            builder.RegisterType<ValidateInstrumentSerialNumberManager>().As<IValidateInstrumentSerialNumberManager>().SingleInstance();
            builder.RegisterType<Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite.SignatureDb>().As<ISignatureDb>().SingleInstance();
        }
    }
}
