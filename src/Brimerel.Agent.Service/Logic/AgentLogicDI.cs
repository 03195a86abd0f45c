/*
 * Registers the agent's services with the Autofac container builder, mapping each concrete class
 * to its interface so constructors receive their dependencies by type. Most registrations are
 * SingleInstance, so one object per container is shared by every consumer. The link-user and
 * register-instrument web implementations are keyed by platform and reached through factory
 * delegates that look up the key when they are called. Two constructor arguments, the gateway
 * client type and the TNG base URL, are fixed here at registration time. Register must run on the
 * builder before the container is built, because Autofac takes no new registrations after Build.
 */
using Autofac;
using System;
using Tfc.Naa.Sdk.Client;
using Brimerel.Agent.CheckForUpdates.Logic;
using Brimerel.Agent.DeviceConnect;
using Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager;
using Brimerel.Agent.InstrumentConfigReporter.DIClients.CM;
using Brimerel.Agent.InstrumentConfigReporter.DIClients.GC;
using Brimerel.Agent.Service.AgentApi.InstrumentsApi;
using Brimerel.Agent.Service.AgentUpdater;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceConnect;
using Brimerel.Agent.Service.Contracts.FileUpload;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.Logic.RequestSupport;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Contracts.ShareFilesWithService;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Db;
using Brimerel.Agent.Service.DeviceConnect.LinkUserManager;
using Brimerel.Agent.Service.DeviceConnect.RegisterInstrumentManager;
using Brimerel.Agent.Service.Logic.FileUpload;
using Brimerel.Agent.Service.Logic.RequestSupport;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Startup;
using Brimerel.Agent.Service.Util;
using Brimerel.Agent.ServiceBundle;
using IStartable = Autofac.IStartable;

namespace Brimerel.Agent.Service.Logic
{
    public static class AgentLogicDI
    {

        public static void Register(ContainerBuilder builder)
        {
            // SingleInstance makes the container create the object once, on first resolve, and
            // hand that same object to every consumer, so any state it keeps is shared across the
            // whole agent.
            builder.RegisterType<DirectoryManager>().As<IDirectoryManager>().SingleInstance();
            builder.RegisterType<FileManager>().As<IFileManager>().SingleInstance();
            builder.RegisterType<PathManager>().As<IPathManager>().SingleInstance();
            builder.RegisterType<ZipFileManager>().As<IZipFileManager>().SingleInstance();
            builder.RegisterType<DriveManager>().As<IDriveManager>().SingleInstance();
            // WithParameter matches the constructor parameter named clientType, so renaming that
            // parameter breaks the match; the value passed is the enum name of
            // FeatureToggle.TfcPlatform as text, not its number.
            builder.RegisterType<GwClientFactory>()
                    .WithParameter("clientType", FeatureToggle.TfcPlatform.ToString())
                    .As<IGwClientFactory>().SingleInstance();
            // The TNGUrl app setting is read once, when Register runs, so later edits to the
            // config file are not seen; a missing key yields null, and null is passed as baseUrl.
            builder.RegisterType<DIClientFactory>()
                    .WithParameter("baseUrl", System.Configuration.ConfigurationManager.AppSettings["TNGUrl"])
                    .As<IDIClientFactory>().SingleInstance();
            builder.RegisterType<AdaptGwClient>().As<IAdaptGwClient>().SingleInstance();
            builder.RegisterType<ServiceBundleLogbookManager>().As<IServiceBundleLogbookManager>().SingleInstance();
            builder.RegisterType<AgentRemoteSettingsManager>().As<IAgentRemoteSettingsManager>().SingleInstance();
            builder.RegisterType<CloudUploaderInstanceFactory>().As<ICloudUploaderInstanceFactory>().SingleInstance();

            // Keyed registration: this implementation is reachable only by asking for
            // ILinkUserManagerWebInternal with the key FeatureToggle.TfcPlatform, not by plain
            // resolution of the interface.
            builder.RegisterType<LinkUserManager.LinkUserManagerWebLegacy>()
                .Keyed<ILinkUserManagerWebInternal>(FeatureToggle.TfcPlatform)
                .SingleInstance();

            builder.RegisterType<LinkUserManager>().As<ILinkUserManager>().SingleInstance();

            // Registers a factory delegate so a consumer can choose the implementation by platform
            // at run time; within this method only FeatureToggle.TfcPlatform has a keyed
            // registration, and ResolveKeyed throws for a platform without one. The delegate has
            // no SingleInstance, so each consumer gets its own delegate over the same keyed
            // singletons.
            builder.Register<Func<TfcInstrumentPlatform, ILinkUserManagerWebInternal>>(
                c =>
                {
                    // The context c given to the lambda is valid only during this resolve, so a
                    // lasting IComponentContext is resolved from it and captured; capturing c
                    // itself would fail when the delegate is called later.
                    var context = c.Resolve<IComponentContext>();
                    return (TfcInstrumentPlatform platform) => context.ResolveKeyed<ILinkUserManagerWebInternal>(platform);
                });

            builder.RegisterType<RegisterInstrumentManager.RegisterInstrumentManagerWebLegacy>()
                .Keyed<IRegisterInstrumentManagerWebInternal>(FeatureToggle.TfcPlatform)
                .SingleInstance();

            // Same keyed-factory pattern as the link-user manager, here for register-instrument
            // implementations keyed by platform.
            builder.Register<Func<TfcInstrumentPlatform, IRegisterInstrumentManagerWebInternal>>(
                c =>
                {
                    var context = c.Resolve<IComponentContext>();
                    return (TfcInstrumentPlatform platform) => context.ResolveKeyed<IRegisterInstrumentManagerWebInternal>(platform);
                });

            builder.RegisterType<AgentMigrateTokenUtil>().As<IAgentMigrateTokenUtil>().SingleInstance();
            // IStartable is Autofac's through the alias in the usings, so the container calls
            // Start on this singleton once the container is built; both exposed services share
            // that one instance.
            builder.RegisterType<RegisterInstrumentManager>().As<IRegisterInstrumentManager>().As<IStartable>().SingleInstance();
            builder.RegisterType<AgentServiceStateManager>().As<IAgentServiceStateManager>().SingleInstance();
            builder.RegisterType<AgentServiceUpgradeManager>().As<IAgentServiceUpgradeManager>().SingleInstance();
            builder.RegisterType<CloudConnectionManager>().As<ICloudConnectionManager>().SingleInstance();
            builder.RegisterType<AlmanacStateManager>().As<IAlmanacStateManager>().SingleInstance();
            builder.RegisterType<LocalAgentDb>().As<ILocalAgentDb>().SingleInstance();
            builder.RegisterType<ServiceBundleFileNameManager>().As<IServiceBundleFileNameManager>().SingleInstance();
            builder.RegisterType<ServiceBundleHistoryManager>().As<IServiceBundleHistoryManager>().SingleInstance();
            builder.RegisterType<ServiceBundleManagerTNG>().As<IServiceBundleManagerTNG>().SingleInstance();
            builder.RegisterType<ServiceBundleManagerBaseFiles>().As<IServiceBundleManagerBaseFiles>().SingleInstance();
            builder.RegisterType<ServiceBundleManagerExactive>().As<IServiceBundleManagerExactive>().SingleInstance();
            builder.RegisterType<ServiceBundleManagerXC>().As<IServiceBundleManagerXC>().SingleInstance();
            builder.RegisterType<ServiceBundleManagerChrome>().As<IServiceBundleManagerChrome>().SingleInstance();
            builder.RegisterType<ServiceBundleManagerRequestSupportFiles>().As<IServiceBundleManagerRequestSupportFiles>().SingleInstance();
            builder.RegisterType<ServiceBundleManager>().As<IServiceBundleManager>().SingleInstance();
            builder.RegisterType<RequestSupportManager>().As<IRequestSupportManager>().SingleInstance();
            builder.RegisterType<ServiceBundleLocalCopyManager>().As<IServiceBundleLocalCopyManager>().SingleInstance();
            builder.RegisterType<ShareFilesWithServiceManager>().As<IShareFilesWithServiceManager>().SingleInstance();
            builder.RegisterType<TNGEventLogic>().As<ITNGEventLogic>().SingleInstance();
            builder.RegisterType<CheckForUpdatesLogger>().As<ICheckForUpdatesLogger>().SingleInstance();
            builder.RegisterType<AgentUpdaterPaths>().As<IAgentUpdaterPaths>().SingleInstance();
            builder.RegisterType<CheckForWixUpdatesTimer>().As<ICheckForWixUpdatesTimer>().SingleInstance();
            builder.RegisterType<UpdateManager>().As<IUpdateManager>().SingleInstance();
            builder.RegisterType<Startup.RegistryWatcher>().As<IRegistryWatcher>().SingleInstance();
            builder.RegisterType<ICAgentSettingsManager>().As<IICAgentSettingsManager>().SingleInstance();
            builder.RegisterType<InstalledSoftwareManager>().As<IInstalledSoftwareManager>().SingleInstance();
            builder.RegisterType<AgentHangfireStartup>().As<IAgentHangfireStartup>().SingleInstance();
            builder.RegisterType<GlobalSystemInfo>().As<IGlobalSystemInfo>().SingleInstance();
            builder.RegisterType<SignatureManager>().As<ISignatureManager>().SingleInstance();
            builder.RegisterType<CloudConnectionManager>().As<ICloudConnectionManager>().SingleInstance();
            // Registers the existing static ProgressNotifier.Instance, so objects resolving
            // IProgressNotifier and code calling ProgressNotifier.Instance directly reach the same
            // object; the container does not create it.
            builder.RegisterInstance(ProgressNotifier.Instance).As<IProgressNotifier>();
            // No lifetime is set, so Autofac's default applies and every resolve of INAAClientBase
            // builds a new NAAClientBase.
            builder.RegisterType<NAAClientBase>().As<INAAClientBase>();
            builder.RegisterType<CMConfigurationManager>().As<ICMConfigurationManager>().SingleInstance();
            builder.RegisterType<CMServiceClient>().As<ICMServiceClient>().SingleInstance();
            builder.RegisterType<ServiceInventoryManager>().As<IServiceInventoryManager>().SingleInstance();
            builder.RegisterType<SymptomCodeManager>().As<ISymptomCodeManager>().SingleInstance();
            builder.RegisterType<SignatureProcessingManager>().As<ISignatureProcessingManager>().SingleInstance();
            builder.RegisterType<InitializeInstrumentConfigSystemManager>().As<IInitializeInstrumentConfigSystemManager>().SingleInstance();
            builder.RegisterType<FileExtensionManager>().As<IFileExtensionManager>().SingleInstance();
            builder.RegisterType<TNGConfigurationManager>().As<ITNGConfigurationManager>().SingleInstance();
            builder.RegisterType<ChromoleonDIClient>().As<IChromoleonDIClient>().SingleInstance();
            builder.RegisterType<GasChromatographyDIClient>().As<IGasChromatographyDIClient>().SingleInstance();
            builder.RegisterType<CloudDataManager>().As<ICloudDataManager>().SingleInstance();
            builder.RegisterType<TokenUtilityWrapper>().As<ITokenUtilityWrapper>().SingleInstance();
            builder.RegisterType<ServiceContactInfoManager>().As<IServiceContactInfoManager>().SingleInstance();
            builder.RegisterType<LocalSignatureRetryLogic>().As<ILocalSignatureRetryLogic>().SingleInstance();

        }
    }
}
