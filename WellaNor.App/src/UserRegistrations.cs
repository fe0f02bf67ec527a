using System;
using System.Linq;
using Microsoft.Win32;

namespace WellaNor.App
{
    /// <summary>Per-user registration, in the registry: the login entry and the link protocol.</summary>
    internal sealed class UserRegistrations
    {
        private readonly RegistryKey user;
        private readonly CreateInstall machine;
        private readonly string exe;

        public UserRegistrations(RegistryKey user, CreateInstall install, string exe)
        {
            this.user = user;
            this.machine = install;
            this.exe = exe;
        }

        /// <summary>The current user's settings, registered under the running executable.</summary>
        public static UserRegistrations Current { get; } = new UserRegistrations(Registry.CurrentUser, CreateInstall.Current, Environment.ProcessPath!);

        /// <summary>True when Create starts at login for this user: either the machine starts it for
        /// everyone, or the user's Run entry is present.</summary>
        public bool StartsWithWindows
        {
            get
            {
                if (machine.MachineStartsWithWindows)
                    return true;

                using var run = user.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                return (run?.GetValue("WellaNor") is string);
            }
        }

        /// <summary>True when Create starts at everyone's login; the user settings defer to this.</summary>
        public bool StartWithWindowsForEveryone => machine.MachineStartsWithWindows;

        /// <summary>True when Create was not installed by the MSI; such installs start with Windows
        /// from their first run.</summary>
        public bool StartsAtFirstRun => !machine.IsMsi;

        /// <summary>Registers or unregisters this user's login entry. Where the machine already starts
        /// Create, an entry of ours is removed instead.</summary>
        public void SetStartWithWindows(bool on)
        {
            using var run = user.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            // When the machine already starts Create, asking for "on" falls through and removes
            // only an entry pointing at this exe. Asking for "off" always removes the entry, and
            // deleting an absent value doesn't throw.
            if (on && !machine.MachineStartsWithWindows)
                run.SetValue("WellaNor", $"\"{exe}\"");
            else if (!on || Ours(run.GetValue("WellaNor") as string))
                run.DeleteValue("WellaNor", false);
        }

        /// <summary>Registers the wellanor: protocol for this user, or removes our own
        /// registration where the machine already provides it.</summary>
        public void Register()
        {
            // With the machine-wide entry present, this call removes our per-user Run entry rather
            // than adding one.
            if (machine.MachineStartsWithWindows)
                SetStartWithWindows(true);

            if (machine.MachineProtocol)
            {
                using (var command = user.OpenSubKey(@"Software\Classes\wellanor\shell\open\command"))
                {
                    // A missing command, or one naming another exe, is left alone; only our own
                    // registration gives way to the machine's.
                    if (!Ours(command?.GetValue(string.Empty) as string))
                        return;
                }

                user.DeleteSubKeyTree(@"Software\Classes\wellanor", false);
                return;
            }

            using var scheme = user.CreateSubKey(@"Software\Classes\wellanor");
            scheme.SetValue(string.Empty, "URL:WellaNor");
            // The empty "URL Protocol" value is what makes Windows treat the key as a link scheme.
            scheme.SetValue("URL Protocol", string.Empty);

            using var verb = scheme.CreateSubKey(@"shell\open\command");
            verb.SetValue(string.Empty, $"\"{exe}\" \"%1\"");
        }

        /// <summary>Registers for login and the protocol, once a version starts.</summary>
        public void Install(bool? policyStartsWithWindows, bool ranBefore)
        {
            Register();

            // Policy overrides the first-run default. The ranBefore check stops a later start from
            // re-enabling what the user turned off.
            if (policyStartsWithWindows != null)
                SetStartWithWindows(policyStartsWithWindows.Value);
            else if (StartsAtFirstRun && !ranBefore)
                SetStartWithWindows(true);
        }

        /// <summary>Unregisters the login entry and the protocol, as uninstall does.</summary>
        public void Unregister()
        {
            SetStartWithWindows(false);
            user.DeleteSubKeyTree(@"Software\Classes\wellanor", false);
        }

        /// <summary>
        /// A null value, or one whose exe can't be read, counts as not ours.
        /// </summary>
        private bool Ours(string value)
        {
            var path = CreateInstall.ExeOf(value);
            return path != null && CreateInstall.SamePath(path, exe);
        }
    }
}
