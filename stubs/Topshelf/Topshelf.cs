// Stand-in for Topshelf (not served): HostFactory.Run runs the service in the console until Ctrl+C, SIGTERM
// (SIGINT/SIGTERM through Mono.Posix when present, loaded by reflection), process exit or HostControl.Stop().
// Service-manager settings (name, start mode, account, timeouts) are only recorded.
using System;
using System.Threading;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        SudoRequired = 2,
        NotRunningOnWindows = 11,
        ServiceAlreadyRunning = 1056,
        ServiceNotRunning = 1062,
        ServiceControlRequestFailed = 1064,
        AbnormalExit = 1067,
        ServiceAlreadyInstalled = 1242,
        ServiceNotInstalled = 1243,
    }

    public interface HostControl
    {
        void RequestAdditionalTime(TimeSpan timeRemaining);
        void Stop();
    }

    public interface ServiceControl
    {
        bool Start(HostControl hostControl);
        bool Stop(HostControl hostControl);
    }

    public class HostSettings
    {
        public string ServiceName { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public bool StartAutomatically { get; internal set; }
        public bool CanShutdown { get; internal set; }
        public bool RunAsLocalSystem { get; internal set; }
        public TimeSpan StartTimeout { get; internal set; } = TimeSpan.FromSeconds(10);
        public TimeSpan StopTimeout { get; internal set; } = TimeSpan.FromSeconds(10);
    }

    public class ServiceConfigurator<T> where T : class
    {
        internal Func<HostSettings, T> Factory;
        internal Func<T, HostControl, bool> Started;
        internal Func<T, HostControl, bool> Stopped;

        public void ConstructUsing(Func<HostSettings, T> factory) => Factory = factory;
        public void WhenStarted(Func<T, HostControl, bool> start) => Started = start;
        public void WhenStopped(Func<T, HostControl, bool> stop) => Stopped = stop;
    }

    public class HostConfigurator
    {
        internal readonly HostSettings Settings = new HostSettings();
        internal Action<Exception> ExceptionCallback;
        internal Func<HostSettings, HostControl, TopshelfExitCode> RunService;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            RunService = (settings, control) => ((ConsoleHost)control).Run(service, settings);
        }

        public void SetServiceName(string name) => Settings.ServiceName = name;
        public void SetDisplayName(string name) => Settings.DisplayName = name;
        public void SetDescription(string description) => Settings.Description = description;
        public void StartAutomatically() => Settings.StartAutomatically = true;
        public void EnableShutdown() => Settings.CanShutdown = true;
        public void RunAsLocalSystem() => Settings.RunAsLocalSystem = true;
        public void SetStartTimeout(TimeSpan timeout) => Settings.StartTimeout = timeout;
        public void SetStopTimeout(TimeSpan timeout) => Settings.StopTimeout = timeout;
        public void OnException(Action<Exception> callback) => ExceptionCallback = callback;
    }

    public static class HostFactory
    {
        /// <summary>
        /// Command-line arguments are ignored, so there is no install, uninstall, start or stop
        /// verb as in Topshelf, and the service always runs in the console.
        /// </summary>
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            try
            {
                configure(configurator);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Topshelf configuration failed: " + ex.Message);
                return TopshelfExitCode.AbnormalExit;
            }
            if (configurator.RunService == null)
            {
                Console.Error.WriteLine("Topshelf configuration failed: no service was specified");
                return TopshelfExitCode.AbnormalExit;
            }
            return configurator.RunService(configurator.Settings, new ConsoleHost(configurator.ExceptionCallback));
        }
    }

    internal class ConsoleHost : HostControl
    {
        private readonly ManualResetEventSlim _stopRequested = new ManualResetEventSlim();
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim();
        private readonly Action<Exception> _onException;

        public ConsoleHost(Action<Exception> onException)
        {
            _onException = onException ?? (ex => { });
        }

        public void RequestAdditionalTime(TimeSpan timeRemaining)
        {
        }

        public void Stop() => _stopRequested.Set();

        public TopshelfExitCode Run<T>(ServiceConfigurator<T> service, HostSettings settings) where T : class
        {
            Console.WriteLine("Configuration Result: [Success] Name {0}", settings.ServiceName);
            UnhandledExceptionEventHandler unhandled = (s, e) => _onException(e.ExceptionObject as Exception);
            ConsoleCancelEventHandler cancel = (s, e) => { e.Cancel = true; Stop(); };
            EventHandler exit = (s, e) => { Stop(); _stopped.Wait(settings.StopTimeout); };
            AppDomain.CurrentDomain.UnhandledException += unhandled;
            Console.CancelKeyPress += cancel;
            AppDomain.CurrentDomain.ProcessExit += exit;
            WatchTerminateSignal();
            try
            {
                T instance;
                try
                {
                    instance = service.Factory(settings);
                    if (service.Started != null && !service.Started(instance, this))
                    {
                        Console.Error.WriteLine("The {0} service failed to start.", settings.ServiceName);
                        return TopshelfExitCode.ServiceControlRequestFailed;
                    }
                }
                catch (Exception ex)
                {
                    _onException(ex);
                    return TopshelfExitCode.AbnormalExit;
                }

                Console.WriteLine("The {0} service is now running, press Control+C to exit.", settings.ServiceName);
                _stopRequested.Wait();
                Console.WriteLine("Stopping the {0} service", settings.ServiceName);
                try
                {
                    if (service.Stopped != null && !service.Stopped(instance, this))
                        return TopshelfExitCode.ServiceControlRequestFailed;
                }
                catch (Exception ex)
                {
                    _onException(ex);
                    return TopshelfExitCode.AbnormalExit;
                }
                Console.WriteLine("The {0} service has stopped.", settings.ServiceName);
                return TopshelfExitCode.Ok;
            }
            finally
            {
                _stopped.Set();
                Console.CancelKeyPress -= cancel;
                AppDomain.CurrentDomain.ProcessExit -= exit;
                AppDomain.CurrentDomain.UnhandledException -= unhandled;
            }
        }

        // Under Mono, SIGTERM ends the process without ProcessExit and SIGINT reaches CancelKeyPress only on a terminal;
        // Mono.Posix (not referenced) can wait for both.
        private void WatchTerminateSignal()
        {
            var signalType = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", false);
            var signumType = Type.GetType("Mono.Unix.Native.Signum, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", false);
            if (signalType == null || signumType == null)
                return;
            try
            {
                var signals = Array.CreateInstance(signalType, 2);
                signals.SetValue(Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGTERM")), 0);
                signals.SetValue(Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGINT")), 1);
                var waitAny = signalType.GetMethod("WaitAny", new[] { signals.GetType(), typeof(int) });
                var thread = new Thread(() =>
                {
                    while (!_stopRequested.IsSet)
                    {
                        var index = (int)waitAny.Invoke(null, new object[] { signals, 500 });
                        if (index == 0 || index == 1)
                            Stop();
                    }
                }) { IsBackground = true, Name = "Topshelf SIGTERM" };
                thread.Start();
            }
            catch (Exception)
            {
            }
        }
    }
}
