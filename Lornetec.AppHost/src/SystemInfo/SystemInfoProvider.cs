/*
 * Reports basic runtime facts as name-value pairs: application name and version, OS, architecture,
 * runtime and cultures. GetProperties rebuilds the pairs on every call, so a culture change shows
 * up the next time. The pairs come out either as "Name: value" text lines or as a two-column
 * array.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Globalization;
using Lornetec.ExceptionHandling;

namespace SystemInfo
{
    internal sealed class SystemInfoProvider : ISystemInfoProvider
    {
        public string SystemInformation
        {
            get
            {
                (string, string)[] properties = GetProperties();
                StringBuilder sb = new StringBuilder();
                foreach ((string, string) entry in properties)
                {
                    string name = entry.Item1;
                    string value = entry.Item2;
                    // Invariant culture keeps each line's formatting the same whatever the current
                    // culture.
                    sb.AppendLine(CultureInfo.InvariantCulture, $"{name}: {value}");
                }

                return sb.ToString();
            }
        }
        /// <summary>
        /// A null entry assembly leaves AssemblyLocation empty.
        /// </summary>
        public string ExtendedSystemInformation =>
            SystemInformation
            + "AssemblyLocation: "
            + Assembly.GetEntryAssembly()?.Location
            + Environment.NewLine;

        public string[,] GetSystemInformationPropertyList()
        {
            (string, string)[] items = GetProperties();
            // One row per property, with the name in column 0 and the value in column 1; six rows
            // as listed.
            string[,] result = new string[items.Length, 2];
            for (int i = 0; i < items.Length; ++i)
            {
                result[i, 0] = items[i].Item1;
                result[i, 1] = items[i].Item2;
            }

            return result;
        }

        private static (string, string)[] GetProperties() =>
            new[]
            {
                ("Application", $"{Assembly.GetEntryAssembly()?.GetName().Name} {Assembly.GetEntryAssembly()?.GetName().Version}"),
                ("OS", RuntimeInformation.OSDescription),
                ("Architecture", RuntimeInformation.ProcessArchitecture.ToString()),
                ("Runtime", RuntimeInformation.FrameworkDescription),
                ("Culture", CultureInfo.CurrentCulture.Name),
                ("UICulture", CultureInfo.CurrentUICulture.Name)
            };
    }
}
