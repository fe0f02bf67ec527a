/*
 * Builds CefSharp settings from registered custom schemes, an optional remote debugging port and a
 * per-product temp directory, then initializes CEF once. Callers chain RegisterScheme calls and
 * set RemoteDebuggingPort before Initialize, which is the only place those values are read.
 * Initialize claims a cache root through ClaimCacheRoot and keeps the returned lock stream in a
 * static field. It then applies logging, GPU-disabling switches and global CefSharp flags before
 * calling Cef.Initialize.
 */
using System.Collections.Generic;
using CefSharp;
using CefSharp.WinForms;
using log4net;

namespace Lornetec.AppHost.Cef;
using Cef = CefSharp.Cef;

public sealed class CefSettingsBuilder(string productName)
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(CefSettingsBuilder));
    /// <summary>
    /// Kept in a static field so the lock stream stays open, and the claimed cache root stays
    /// reserved, after Initialize returns; it stays null when no root could be claimed.
    /// </summary>
    private static System.IDisposable _instanceClaim;

    private readonly List<CefCustomScheme> _customSchemes = new();
    private readonly string _productName = productName;

    private int _remoteDebuggingPort;
    private bool _isInitialized;

    public int RemoteDebuggingPort
    {
        get => _remoteDebuggingPort;
        set => _remoteDebuggingPort = value;
    }

    public CefSettingsBuilder RegisterScheme(
        string schemeName,
        ISchemeHandlerFactory factory,
        string domainName = "app",
        bool isLocal = true,
        bool isSecure = false)
    {
        // Duplicate scheme names are not checked; every scheme is standard with CORS and fetch
        // enabled, and only locality and security vary per call.
        _customSchemes.Add(new CefCustomScheme
        {
            SchemeName = schemeName,
            DomainName = domainName,
            SchemeHandlerFactory = factory,
            IsStandard = true,
            IsLocal = isLocal,
            IsDisplayIsolated = false,
            IsSecure = isSecure,
            IsCorsEnabled = true,
            IsFetchEnabled = true
        });

        return this;
    }

    /// <summary>
    /// Claims <paramref name="shared"/> as CEF's cache root via an OS-anchored lock file, falling
    /// back to a session-, then PID-scoped root. The lock dies with the process, so a live
    /// instance (this user's app in any session, if it runs per-session) is never clobbered.
    /// </summary>
    public static string ClaimCacheRoot(string shared, int session, out System.IDisposable claim)
    {
        // Candidates are tried in order; e.g. shared C:\Temp\P\chromium in session 2 with process
        // id 4120 tries chromium, then chromium-S2, then chromium-P4120.
        foreach (var candidate in new[] { shared, $"{shared}-S{session}", $"{shared}-P{System.Environment.ProcessId}" })
        {
            try
            {
                System.IO.Directory.CreateDirectory(candidate);

                // FileShare.None makes a second open of the same lock file fail with an
                // IOException while this stream is open, which sends the loop on to the next
                // candidate.
                claim = new System.IO.FileStream(
                    System.IO.Path.Combine(candidate, ".lornetec-instance.lock"),
                    System.IO.FileMode.OpenOrCreate,
                    System.IO.FileAccess.ReadWrite,
                    System.IO.FileShare.None,
                    bufferSize: 1,
                    System.IO.FileOptions.DeleteOnClose);

                if (candidate != shared)
                {
                    Log.Warn($"The CEF profile {shared} is in use by another process, likely this user's app in another session; using {candidate}.");
                }

                return candidate;
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            {
                Log.Info($"CEF profile {candidate} not claimed: {ex.Message}");
            }
        }

        // No candidate could be claimed; fall back to the shared root without a lock.
        claim = null;
        return shared;
    }

    public void Initialize()
    {
        if (_isInitialized)
        {
            Log.Warn("CEF already initialized, skipping");
            return;
        }

        // Another component initialized CEF, so this builder's schemes, port and cache settings
        // are never applied; the flag only stops later calls from checking again.
        if (Cef.IsInitialized == true)
        {
            _isInitialized = true;
            Log.Warn("CEF already initialized by another component, skipping");
            return;
        }

        Log.Info("Initializing CEF");

        var shared = System.IO.Path.Combine(System.IO.Path.GetTempPath(), _productName, "chromium");
        var cachePath = ClaimCacheRoot(shared, System.Diagnostics.Process.GetCurrentProcess().SessionId, out _instanceClaim);

        var settings = new CefSettings
        {
            CachePath = cachePath,
            LogSeverity = LogSeverity.Error,
            LogFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), _productName, "cef.log")
        };

        // An explicitly set port wins; the environment variable is read only when the property is
        // zero or negative, and non-numeric or non-positive values are ignored.
        if (RemoteDebuggingPort <= 0 && int.TryParse(
                System.Environment.GetEnvironmentVariable("LORNETEC_CDP_PORT"),
                out var envPort) &&
            envPort > 0)
        {
            RemoteDebuggingPort = envPort;
        }

        if (RemoteDebuggingPort > 0)
        {
            settings.RemoteDebuggingPort = RemoteDebuggingPort;
            Log.Info($"CDP remote debugging enabled on port {RemoteDebuggingPort}");
        }
        

        // Schemes registered after Initialize has run are never applied, since later calls return
        // early.
        foreach (var scheme in _customSchemes)
        {
            settings.RegisterScheme(scheme);
        }

        // Disable GPU acceleration and GPU compositing.
        settings.CefCommandLineArgs["disable-gpu"] = "1";
        settings.CefCommandLineArgs["disable-gpu-compositing"] = "1";

        // Don't shut CEF down automatically when the process exits.
        CefSharpSettings.ShutdownOnExit = false;

        // Allow methods on JavaScript-bound objects to execute concurrently.
        CefSharpSettings.ConcurrentTaskExecution = true;

        // performDependencyCheck makes CefSharp verify its native files are present before
        // starting.
        Cef.Initialize(settings, performDependencyCheck: true);

        _isInitialized = true;

        Log.Info("CEF initialization completed successfully");
    }
}
