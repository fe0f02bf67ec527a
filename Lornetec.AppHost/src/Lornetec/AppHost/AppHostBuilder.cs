/*
 * Sets up and runs a single-instance WPF desktop application from a fluent list of startup
 * options. Run parses the command line, optionally runs Velopack and takes a single-instance mutex
 * without waiting. Simple verbs are answered, and messages are handed to an already-running copy
 * over a named pipe. In the primary copy, it builds the IoC container, exception routing and
 * telemetry, then starts the WPF application. Its Startup handler initialises CEF, pre-warms web
 * frames, runs consumer startup work, opens the IPC listener and launches background tasks. The
 * shared AppSynchronization object gates secondary copies until the primary marks itself ready,
 * including when startup fails.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autofac;
using log4net;
using System.Windows;
using System.Configuration;
using System.Reflection;
using System.Diagnostics;
using Lornetec.AppHost.Cli;
using Lornetec.AppHost.Cef;
using Lornetec.AppHost.Startup;
using Lornetec.Ioc;
using Lornetec.AppInsights;
using Lornetec.ExceptionHandling;
using Lornetec.Licensing.Activation.Activator;
using Lornetec.Ipc.NamedPipe;
using Lornetec.Monitoring;
using Lornetec.Utilities.NetFramework;
using System.Threading;
using Lornetec.WebFrame.PreWarm;

namespace Lornetec.AppHost;

using global::Velopack;

public sealed class AppHostBuilder
{
    #region Fields

    private static readonly ILog _log = LogManager.GetLogger(typeof(AppHostBuilder));

    private readonly string[] _args;
    private readonly AppHostOptions _options;
    /// <summary>
    /// Keyed by product name, so every copy of the same product shares the mutex and the readiness
    /// signal; disposed when Run returns on every path.
    /// </summary>
    private readonly AppSynchronization _sync;

    private readonly List<BaseIocModule> _modules = new();
    private readonly List<Action<AppRunContext>> _contextConfigurators = new();
    private readonly List<Action<CefSettingsBuilder>> _cefConfigurators = new();
    private readonly List<string> _preWarmAppNames = new();
    /// <summary>
    /// Tried in registration order after the built-in verbs; the first handler returning a non-null
    /// exit code ends the process with that code.
    /// </summary>
    private readonly List<Func<AppHostCliResult, int?>> _cliVerbHandlers = new();
    private readonly List<Func<AppRunContext, Task>> _backgroundWork = new();

    private Func<AppRunContext, Task> _wpfStartupWork;
    /// <summary>
    /// Defaults to consent and to reporting every exception until TelemetryConsent or
    /// ReportExceptionWhen replaces them.
    /// </summary>
    private Func<bool> _telemetryConsent = () => true;
    private Func<Exception, bool> _exceptionReportPredicate = _ => true;
    private Action<AppRunContext> _telemetryClientConfigurator;

    #endregion

    #region Constructor and Factory Method

    private AppHostBuilder(string[] args, AppHostOptions options)
    {
        _args = args;
        _options = options;
        _sync = new AppSynchronization(options.ProductName);
    }

    public static AppHostBuilder Create(string[] args, AppHostOptions options)
    {
        return new AppHostBuilder(args, options);
    }

    #endregion

    #region Builder Methods

    /// <summary>
    /// The list-based methods below accumulate across calls, while TelemetryConsent,
    /// ReportExceptionWhen, ConfigureTelemetry and OnWpfStartup keep only the last value given.
    /// </summary>
    public AppHostBuilder AddModules(params BaseIocModule[] modules)
    {
        _modules.AddRange(modules);
        return this;
    }

    public AppHostBuilder ConfigureContainer(Action<AppRunContext> configure)
    {
        _contextConfigurators.Add(configure);
        return this;
    }

    public AppHostBuilder ConfigureCef(Action<CefSettingsBuilder> configure)
    {
        _cefConfigurators.Add(configure);
        return this;
    }

    public AppHostBuilder PreWarm(params string[] webFrameAppNames)
    {
        _preWarmAppNames.AddRange(webFrameAppNames);
        return this;
    }

    public AppHostBuilder AddCliVerb(Func<AppHostCliResult, int?> handler)
    {
        _cliVerbHandlers.Add(handler);
        return this;
    }

    public AppHostBuilder TelemetryConsent(Func<bool> consent)
    {
        _telemetryConsent = consent;
        return this;
    }

    public AppHostBuilder ReportExceptionWhen(Func<Exception, bool> predicate)
    {
        _exceptionReportPredicate = predicate;
        return this;
    }

    public AppHostBuilder ConfigureTelemetry(Action<AppRunContext> configure)
    {
        _telemetryClientConfigurator = configure;
        return this;
    }

    // OnWpfStartup awaits before the IPC listener starts; RunInBackground fires-and-forgets on pool threads.
    public AppHostBuilder OnWpfStartup(Func<AppRunContext, Task> onStartup)
    {
        _wpfStartupWork = onStartup;
        return this;
    }

    public AppHostBuilder RunInBackground(Func<AppRunContext, Task> work)
    {
        _backgroundWork.Add(work);
        return this;
    }

    #endregion

    #region Run Methods

    public int Run<TApp>() where TApp : Application, new()
    {
        var cliResult = AppHostCli.Parse(_args, _options.LaunchUri);

        // Runs before the single-instance check, so secondary copies run it too.
        if (_options.UseVelopack)
        {
            StartupStep.Run("Velopack.Run", static () => VelopackApp.Build().Run());
        }

        // A zero timeout means a second copy learns at once that another copy holds the mutex,
        // instead of blocking.
        bool isPrimaryInstance = _sync.TryAcquireSingleInstanceMutex(TimeSpan.Zero);

        try
        {
            // Trivial verbs always run, even in secondary instances.
            int? trivialResult = TryRunTrivialVerb(cliResult, isPrimaryInstance);
            if (trivialResult.HasValue)
            {
                return trivialResult.Value;
            }

            // A secondary copy reaches here when no verb claimed its arguments, for example an
            // IpcMessage while UseIpc is false; it exits with 0 and starts no UI.
            if (!isPrimaryInstance)
            {
                return 0; // exit silently for secondary instances
            }

            return RunPrimaryInstance<TApp>(cliResult);
        }
        finally
        {
            _sync.Dispose();
        }
    }

    private int? TryRunTrivialVerb(AppHostCliResult cliResult, bool isPrimaryInstance)
    {
        switch (cliResult.Intent)
        {
            case CliIntent.Help:
                {
                    using var writer = new WinFormsConsoleWriter();
                    writer.WriteLine(AppHostCli.HelpText(_options.ProductName));
                }

                return 0;

            case CliIntent.Version:
                {
                    using var writer = new WinFormsConsoleWriter();
                    writer.WriteLine(_options.ProductName + " " + GetApplicationVersion());
                }

                return 0;

            case CliIntent.Unknown:
                {
                    using var writer = new WinFormsConsoleWriter();
                    writer.WriteLine("Unknown options: " + cliResult.RawArgs, Console.Error);
                }

                return 1;

            // Forwarding applies only to secondary copies; in the primary, an IpcMessage falls
            // through to consumer verbs and then becomes the cold-launch message in
            // RunPrimaryInstance.
            case CliIntent.IpcMessage when !isPrimaryInstance && _options.UseIpc:
                ForwardToExistingInstance(cliResult.IpcMessage);
                return 0;

            case CliIntent.Launch when !isPrimaryInstance && _options.UseIpc && !string.IsNullOrEmpty(_options.LaunchUri):
                ForwardToExistingInstance(_options.LaunchUri);
                return 0;
        }

        // Consumer-added verbs run before the container even exists.
        foreach (var handler in _cliVerbHandlers)
        {
            int? result = handler(cliResult);
            if (result.HasValue)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Order matters: the assembly resolver is registered before anything loads CEF types, and
    /// exception routing is wired before consumer callbacks run. Telemetry is set up only after the
    /// license-activation branch has had its chance to return.
    /// </summary>
    private int RunPrimaryInstance<TApp>(AppHostCliResult cliResult) where TApp : Application, new()
    {
        // Process-global side effects that don't need the container.
        StartupStep.Run("SetupProductInfo", SetupProductInfo, metric: true);
        StartupStep.Run("SetupAssemblyResolver", SetupAssemblyResolver, metric: true);

        // Container starts, then consumer's ConfigureContainer callbacks run.
        var container = new IocContainer();
        StartupStep.Run("SetupContainer", () =>
        {
            // Built-in modules load first, then the modules given through AddModules.
            container.Load(DefaultModules.For(_options));
            container.Load(_modules.ToArray());
            container.Start();
            IocContainerLifecycleManager.RegisterForDisposal(container);
        }, metric: true);

        // Only an IpcMessage intent supplies a launch message; every other intent passes null, so
        // StartColdLaunchHandler later does nothing.
        var ctx = new AppRunContext(container, _args, _options, cliResult.Intent == CliIntent.IpcMessage ? cliResult.IpcMessage : null);
        StartupStep.Run("SetupExceptionHandling", () => SetupExceptionHandling(container), metric: true);
        StartupStep.Run("ConfigureContainer", () =>
        {
            foreach (var configure in _contextConfigurators)
            {
                configure(ctx);
            }

            // The background activator is skipped for ActivateLicense because CliActivationRunner
            // below drives activation itself and returns its exit code without ever creating the
            // WPF application.
            if (_options.UseLicensing && cliResult.Intent != CliIntent.ActivateLicense)
            {
                TryStartLicenseActivator(container);
            }
        }, metric: true);

        if (cliResult.Intent == CliIntent.ActivateLicense)
        {
            return CliActivationRunner.Run(container, cliResult.LicenseKey);
        }

        StartupStep.Run("SetupTelemetry", () => SetupTelemetry(ctx));

        var app = new TApp();
        app.DispatcherUnhandledException += static (_, e) =>
        {
            ExceptionsPubSub.Instance.RequestHandling(e.Exception, LogLevel.Fatal);
            // Marking the exception handled keeps the dispatcher running after it is passed to the
            // shared exception pipeline.
            e.Handled = true;
        };

        var cefSettings = new CefSettingsBuilder(_options.ProductName);

        // Startup handlers cannot be awaited by WPF, so failures are caught here. A failure marks
        // the app ready, so waiting secondary copies are released, and shuts down with exit code
        // -1.
        app.Startup += async (_, _) =>
        {
            try
            {
                await RunWpfStartup(ctx, cefSettings);
                // Set after startup succeeds, so secondary copies forwarding messages stay
                // blocked until the primary can handle them; also set on failure to release them.
                _sync.MarkAppAsReady();
            }
            catch (Exception e)
            {
                _log.Fatal("Fatal error in RunWpfStartup", e);
                _sync.MarkAppAsReady();
                Application.Current.Shutdown(-1);
            }
        };

        try
        {
            // The value returned by Application.Run becomes the process exit code; the container
            // is disposed after the message loop ends, whether it ended normally or by exception.
            return app.Run();
        }
        catch (Exception e)
        {
            _log.Fatal("Fatal error during application run", e);
            return -1;
        }
        finally
        {
            IocContainerLifecycleManager.Dispose();
        }
    }

    private async Task RunWpfStartup(AppRunContext ctx, CefSettingsBuilder cefSettings)
    {
        // CEF callbacks must all run before Initialize, since settings are applied at that point.
        foreach (var configure in _cefConfigurators)
        {
            configure(cefSettings);
        }

        StartupStep.Run("Cef.Initialize", cefSettings.Initialize, metric: true);

        PreWarmRegistry(ctx.Container);

        if (_wpfStartupWork != null)
        {
            await _wpfStartupWork(ctx);
        }

        // IPC happens after pre-warm and the startup work complete.
        if (_options.UseIpc)
        {
            StartupStep.Run("StartIpcListener", () => StartIpcListener(ctx.Container), metric: false);
        }

        StartColdLaunchHandler(ctx);
        StartBackgroundWork(ctx);
    }

    private static void StartColdLaunchHandler(AppRunContext ctx)
    {
        // Cold-launch handler runs after the IPC listener starts.
        var msg = ctx.ClaimLaunchMessage();
        if (string.IsNullOrWhiteSpace(msg))
        {
            return;
        }

        IIpcMessageHandler handler = ctx.Container.Get<IIpcMessageHandler>();

        _ = Task.Run(async () =>
        {
            try
            {
                await handler.HandleMessage(msg).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _log.Error("[IPC] Failed to handle cold-launch message: " + msg, e);
            }
        });
    }

    private void StartBackgroundWork(AppRunContext ctx)
    {
        // Each task runs independently and is not awaited. A thrown exception goes to the shared
        // exception pipeline at Fatal level, so it does not surface as an unobserved task
        // exception.
        foreach (var work in _backgroundWork)
        {
            var captured = work;
            _ = Task.Run(async () =>
            {
                try
                {
                    await captured(ctx).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    ExceptionsPubSub.Instance.RequestHandling(e, LogLevel.Fatal);
                }
            });
        }
    }

    private void PreWarmRegistry(IocContainer container)
    {
        if (_preWarmAppNames.Count == 0)
        {
            return; // nothing to pre-warm — skip resolving the registry entirely
        }

        var registry = container.Get<WebFramePreWarmRegistry>();
        // Only registered IPreWarmable services whose AppName appears in the PreWarm list are
        // used. A listed name with no matching service is ignored, and duplicate names cause no
        // extra work because the list is only tested with Contains.
        foreach (var preWarmable in container.Get<IEnumerable<IPreWarmable>>())
        {
            string appName = preWarmable.AppName;
            if (!_preWarmAppNames.Contains(appName))
            {
                continue;
            }

            StartupStep.Run("WebFramePreWarm." + appName, () =>
            {
                // ShouldPreWarm is checked inside the timed step, so a skipped frame still appears
                // as a step; only a started pre-warm registers its token under the app name.
                if (!preWarmable.ShouldPreWarm)
                {
                    _log.Info("[PreWarm] Skipped " + appName);
                    return;
                }

                PreWarmedHostToken token = preWarmable.BeginPreWarm();
                registry.Register(appName, token);
            });
        }
    }

    private void SetupProductInfo()
    {
        // The object is built once and the provider's factory returns this same instance on every
        // call.
        var productInfo = new ProductInfo
        {
            ProductId = _options.ProductId,
            EuaUrl = _options.EuaUrl,
            ObtainUrl = _options.ObtainUrl,
            TrialLengthDays = _options.TrialLengthDays,
        };
        ProductInfoProvider.Setup(() => productInfo);
    }

    private static void SetupAssemblyResolver()
    {
        AppDomain.CurrentDomain.AssemblyResolve += CefAssemblyResolver.ResolveCefBinaries;
    }

    private void SetupExceptionHandling(IocContainer container)
    {
        AppDomain.CurrentDomain.UnhandledException += static (_, e) =>
            ExceptionsPubSub.Instance.RequestHandling((Exception)e.ExceptionObject, LogLevel.Fatal);
        TaskScheduler.UnobservedTaskException += static (_, e) =>
            ExceptionsPubSub.Instance.RequestHandling(e.Exception, LogLevel.Fatal);

        var processor = container.Get<ExceptionsProcessor>();
        // The report predicate is checked per exception: when it passes, the container's
        // ExceptionsProcessor handles it, and otherwise the exception is only written to the log.
        ExceptionsPubSub.Instance.HandlingRequested += (_, args) =>
        {
            if (_exceptionReportPredicate(args.Exception))
            {
                processor.ProcessException(args.Exception, args.LogLevel);
            }
            else
            {
                _log.Error("Unhandled exception (not reported)", args.Exception);
            }
        };

        // Access violations that fail the predicate are dropped without a log entry, unlike
        // ordinary exceptions above.
        ExceptionsPubSub.Instance.HandlingAccessViolationRequested += (_, args) =>
        {
            if (_exceptionReportPredicate(args.Exception))
            {
                processor.ProcessAccessViolationException((AccessViolationException)args.Exception);
            }
        };
    }

    private void SetupTelemetry(AppRunContext ctx)
    {
        // Parsed as (SkipTelemetry parses and is true) or telemetry disabled in options. For
        // example, SkipTelemetry="true" turns telemetry off, while a missing or unparsable value
        // such as "abc" leaves the decision to UseTelemetry.
        if (bool.TryParse(ConfigurationManager.AppSettings["SkipTelemetry"], out bool skip) && skip || !_options.UseTelemetry)
        {
            TelemetryClientProvider.IsActive = false;
            return; // skip both the consent check and TrackMetric flushing
        }

        // Consent is read once here; the configurator still runs when consent is false, and
        // buffered startup metrics are flushed afterwards.
        TelemetryClientProvider.IsActive = _telemetryConsent();
        _telemetryClientConfigurator?.Invoke(ctx);

        StartupTelemetry.FlushToTelemetry();
    }

    private static void TryStartLicenseActivator(IocContainer container)
    {
        // Activation failures are logged and do not stop startup.
        try
        {
            var activator = container.Get<LicenseActivator>();
            activator.OnStartup();
        }
        catch (Exception e)
        {
            _log.Error("License OnStartup failed", e);
        }
    }

    private void StartIpcListener(IocContainer container)
    {
        // An IpcConfig set in options takes precedence over the container's registration, matching
        // the config that secondary copies use in ForwardToExistingInstance.
        INamedPipeConfig config = _options.IpcConfig ?? container.Get<INamedPipeConfig>();
        IIpcMessageHandler handler = container.Get<IIpcMessageHandler>();
        var sessionPipeProvider = new SessionPipeNameProvider(config);

        // The observer is optional; when none is registered the variable stays null and the server
        // is built without it.
        container.Scope.TryResolve(out IPipeServerObserver telemetryObserver);
        var server = new NamedPipeServer(handler, sessionPipeProvider, config, telemetryObserver);
        server.Run();
    }

    // Forwards messages to the running primary instance via its named pipe.
    private void ForwardToExistingInstance(string message)
    {
        // Secondary copies never build a container, so only the config on the options object is
        // available here.
        INamedPipeConfig config = _options.IpcConfig;
        if (config == null)
        {
            _log.Warn("[IPC] Cross-instance push requires AppHostOptions.IpcConfig; message dropped: " + message);
            return;
        }

        try
        {
            // Both waits have no timeout: the first waits for the primary to finish or fail its
            // startup, the second for the primary's pipe server to signal it is ready. If the
            // named event cannot be opened, OpenExisting throws and the general catch below logs
            // it.
            _sync.AppReady.WaitOne();
            // Without this gate the client tries to connect while the server is still booting; the pipe + handler aren't up yet.
            System.Threading.EventWaitHandle.OpenExisting(config.ServerReadyEventName).WaitOne();

            var sessionPipeProvider = new SessionPipeNameProvider(config);
            var client = new NamedPipeClient(sessionPipeProvider, config);
            client.PushMessage(message);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            _log.Error("Failed to push IPC message to existing instance: " + e.Message, e);
        }
    }

    private static string GetApplicationVersion()
    {
        try
        {
            // Falls back to "unknown" when there is no entry assembly, no version, or any
            // exception while reading them.
            return Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    #endregion
}
