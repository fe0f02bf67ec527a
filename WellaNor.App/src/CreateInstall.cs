using System;
using System.IO;
using Microsoft.Win32;

namespace WellaNor.App
{
    /// <summary>
    /// How this install came to be: by MSI (IsMsi) or by the launcher/Velopack path (neither).
    /// </summary>
    /// <param name="MachineProtocol">HKLM's <c>wellanor</c> class points at this <b>exact</b> exe.</param>
    /// <param name="MachineStartsWithWindows">The machine-wide <c>Run</c> entry is present.</param>
    internal sealed record CreateInstall(bool IsMsi, Version MsiVersion, bool MachineProtocol, bool MachineStartsWithWindows, string PerUserCopy)
    {
        internal const string MsiKey = @"Software\Lornetec\WellaNor";
        internal const string ProtocolKey = @"Software\Classes\wellanor";
        internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        internal const string RunValue = "WellaNor";
        internal const RegistryView MachineView = RegistryView.Registry64;

        /// <summary>What this process was started from. Computed once.</summary>
        public static CreateInstall Current { get; } = Read(Environment.ProcessPath,
            (key, name) => ReadMachine(key, name), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RunValue));

        internal static CreateInstall Read(string exe, Func<string, string, string> machine, string perUserRoot)
        {
            var location = machine(MsiKey, "InstallLocation");
            // Counts as MSI only when the registered install folder is this exe's folder; a
            // missing or empty value, or another folder, gives false.
            var msi = location is { Length: > 0 } && SamePath(location, Path.GetDirectoryName(exe));
            // Read only for MSI installs; a missing or unparseable version stays null.
            var version = msi && Version.TryParse(machine(MsiKey, "InstallVersion"), out var v) ? v : null;
            // An empty value name reads the key's default value, which holds the shell command
            // line.
            var open = ExeOf(machine(ProtocolKey + @"\shell\open\command", string.Empty));
            var run = machine(RunKey, RunValue);
            // PerUserCopy is set only for an MSI install that also finds Update.exe under the
            // per-user folder.
            return new(msi, version, open != null && SamePath(open, exe),
                run is { Length: > 0 }, msi && File.Exists(Path.Combine(perUserRoot, "Update.exe")) ? perUserRoot : null);
        }

        public string DisplayVersion => MsiVersion?.ToString(MsiVersion.Revision > 0 ? 4 : 3);

        /// <summary>The executable path out of an HKCR\shell command line (<c>"path" "%1"</c> or <c>path "%1"</c>). Null when there
        /// is nothing parseable to hand over.</summary>
        internal static string ExeOf(string command)
        {
            command = command?.Trim();
            if (string.IsNullOrEmpty(command)) return null;
            if (command[0] == '"')
            {
                var close = command.IndexOf('"', 1);
                // A lone opening quote or an empty pair ("") yields null.
                return close > 1 ? command.Substring(1, close - 1) : null;
            }
            var space = command.IndexOf(' ');
            // Unquoted, the path ends at the first space, so a path containing spaces is cut
            // short.
            return space < 0 ? command : command.Substring(0, space);
        }

        /// <summary>Full-path, case-insensitive, trailing-separator-insensitive.</summary>
        internal static bool SamePath(string a, string b)
        {
            // Invalid paths compare unequal instead of throwing; trimming makes "C:\App\" equal
            // "C:\App".
            try { return string.Equals(Normalise(a), Normalise(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        }

        internal static string Normalise(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>Reads a machine hive in the given view. Permissions and odd profiles are answered with "nothing there".</summary>
        internal static string ReadMachine(string key, string name, RegistryView view = MachineView)
        {
            try
            {
                // The 64-bit view keeps reads off the WOW6432Node redirect when running as a
                // 32-bit process.
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var sub = hive.OpenSubKey(key);
                return sub?.GetValue(name) as string;
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
        }
    }
}
