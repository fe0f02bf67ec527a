using System.Diagnostics;
using System.IO;
using Lornetec.HttpListener.Create.Configuration;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace WellaNor.App;

internal static partial class Program
{
    /// <summary>Registers Create for this user after an install, starting with Windows as policy says.</summary>
    static void OnAfterInstall()
    {
        try
        {
            // This is the same folder as DataRoot. The value is true when first-run.done exists
            // there.
            var firstRun = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lornetec", "Create", "first-run.done"));
            UserRegistrations.Current.Install(new RegistryCreatePolicy().StartWithWindows, firstRun);
        }
        catch (Exception) // An install hook runs before logging is set up; a failure here must not abort the install.
        {
        }
    }

    /// <summary>Takes the entries off when Create is uninstalled, because nothing else is left to read them.</summary>
    static void OnBeforeUninstall()
    {
        // Only these three exception types are swallowed. Any other propagates out of the
        // uninstall hook.
        try { UserRegistrations.Current.Unregister(); }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
    }

    /// <summary>Registers wellanor: at each start, because the pane launches the app through it.</summary>
    static void RegisterProtocol()
    {
        try
        {
            UserRegistrations.Current.Register();
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            // Startup goes on without the registration.
            Log.Warn("Could not register wellanor:, so the pane cannot start the app.", exception);
        }
    }

    /// <summary>Asks Office to add the Word add-in from Microsoft Marketplace, logging what it said.</summary>
    static void AskForMarketplaceAddIn()
    {
        try
        {
            // Said gives null when there is nothing to log.
            var outcome = MarketplaceAddIn.Said(MarketplaceAddIn.Current.Ask());
            if (outcome != null) Log.Info(outcome);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Log.Warn("Could not ask Office to add the Word add-in from Microsoft Marketplace.", exception);
        }
    }

    /// <summary>Sends the log to the given file, with the Windows session as a property of each line.</summary>
    static void ConfigureLogging(string logPath)
    {
        // This is set before the appender starts and the first line is written, so
        // %property{session} in the layout is filled.
        GlobalContext.Properties["session"] = Process.GetCurrentProcess().SessionId;

        var appender = LogAppender(logPath);
        // log4net applies the appender's options only once ActivateOptions runs.
        appender.ActivateOptions();

        var hierarchy = (Hierarchy)LogManager.GetRepository();
        hierarchy.Root.AddAppender(appender);
        // Debug lines are dropped.
        hierarchy.Root.Level = Level.Info;
        // This marks the repository as configured, since no configuration file set it up.
        hierarchy.Configured = true;

        Log.Info("WellaNor starting");
    }
}
