/*
 * Locates CefSharp files for the process. SubprocessPath picks the browser subprocess executable.
 * ResolveCefBinaries, shaped as an AppDomain assembly-resolve handler, loads CefSharp assemblies
 * from that executable's folder, so both follow the same lookup and the same Overwrite.
 */
using System;
using System.IO;
using System.Reflection;
using Lornetec.Utilities.NetStandard.Extensions;

namespace Lornetec.AppHost.Cef
{
    public static class CefAssemblyResolver
    {
        public static Func<string>? Overwrite
        {
            get => overwrite;
            set => overwrite = value;
        }

        public static string SubprocessPath
        {
            get
            {
                // A set Overwrite replaces the whole lookup, and its result is returned without
                // checking that the file exists.
                if (Overwrite != null)
                {
                    return Overwrite();
                }

                string appFolder =
                    AppDomain.CurrentDomain.SetupInformation.ApplicationBase
                    ?? throw new InvalidOperationException("ApplicationBase is not set");

                string explicitBrowserSubprocessExe = Path.Combine(
                    appFolder,
                    "CefSharp.BrowserSubprocess.exe");

                if (File.Exists(explicitBrowserSubprocessExe))
                {
                    return explicitBrowserSubprocessExe;
                }

                string platform = (Environment.Is64BitProcess ? "x64" : "x86");
                string platformSubprocessExe = Path.Combine(appFolder, platform, "CefSharp.BrowserSubprocess.exe");
                if (File.Exists(platformSubprocessExe))
                {
                    return platformSubprocessExe;
                }

                // Neither file exists, so the app-folder path is returned anyway as the default.
                return explicitBrowserSubprocessExe;
            }
        }

        public static Assembly? ResolveCefBinaries(object sender, ResolveEventArgs args)
        {
            if (args.Name.StartsWithMatchingCase("CefSharp"))
            {
                // Keeps the simple name before the first comma, so "CefSharp.Core, Version=..."
                // becomes CefSharp.Core.dll.
                string assemblyFile = args.Name.Split(',')[0] + ".dll";
                string? path = Path.GetDirectoryName(SubprocessPath);
                if (path is null)
                {
                    return null;
                }

                string assemblyPath = Path.Combine(path, assemblyFile);
                if (File.Exists(assemblyPath))
                {
                    return Assembly.LoadFile(assemblyPath);
                }
            }

            // Null tells the runtime this handler did not resolve the name.
            return null;
        }

        private static Func<string>? overwrite;
    }
}
