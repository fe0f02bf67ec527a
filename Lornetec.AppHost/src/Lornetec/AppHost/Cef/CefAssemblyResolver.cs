using System;
using System.IO;
using System.Reflection;
using Lornetec.Utilities.NetStandard.Extensions;

namespace Lornetec.AppHost.Cef
{
    public static class CefAssemblyResolver
    {
        /// <summary>
        /// When set, it replaces the whole lookup in SubprocessPath.
        /// </summary>
        public static Func<string>? Overwrite
        {
            get => overwrite;
            set => overwrite = value;
        }

        /// <summary>
        /// Lookup order is the override, the application folder, then an x64 or x86 subfolder by
        /// process bitness; if neither file exists, the application-folder path is still returned.
        /// </summary>
        public static string SubprocessPath
        {
            get
            {
                if (Overwrite != null)
                {
                    return Overwrite();
                }

                string path =
                    AppDomain.CurrentDomain.SetupInformation.ApplicationBase
                    ?? throw new InvalidOperationException("ApplicationBase is not set");

                string explicitBrowserSubprocessExe = Path.Combine(
                    path,
                    "CefSharp.BrowserSubprocess.exe");

                if (File.Exists(explicitBrowserSubprocessExe))
                {
                    return explicitBrowserSubprocessExe;
                }

                string targeting = (Environment.Is64BitProcess ? "x64" : "x86");
                string path2 = Path.Combine(path, targeting, "CefSharp.BrowserSubprocess.exe");
                if (File.Exists(path2))
                {
                    return path2;
                }

                return explicitBrowserSubprocessExe;
            }
        }

        /// <summary>
        /// AssemblyResolve handler that loads CefSharp assemblies from the subprocess's folder;
        /// returning null leaves resolution to other handlers.
        /// </summary>
        public static Assembly? ResolveCefBinaries(object sender, ResolveEventArgs args)
        {
            if (args.Name.StartsWithMatchingCase("CefSharp"))
            {
                // E.g. "CefSharp.Core, Version=..., Culture=neutral" becomes "CefSharp.Core.dll".
                string text = args.Name.Split(',')[0] + ".dll";
                string? path = Path.GetDirectoryName(SubprocessPath);
                if (path is null)
                {
                    return null;
                }

                string path2 = Path.Combine(path, text);
                if (File.Exists(path2))
                {
                    return Assembly.LoadFile(path2);
                }
            }

            return null;
        }

        private static Func<string>? overwrite;
    }
}
