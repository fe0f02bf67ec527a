/*
 * Gives the SDK the licence file location: a per-user folder under local application data, created
 * if needed, with the licence JSON file inside it.
 */
using System;
using System.IO;
using Lornetec.Licensing.Store;

namespace Lornetec.HttpListener.Create.Licensing
{
    /// <summary>
    /// Where Create's licence file lives:
    /// under <c>%LOCALAPPDATA%\Lornetec\Create</c>.
    /// </summary>
    internal sealed class CreateLicencePath : IPersistentLicensePathProvider
    {
        /// <inheritdoc />
        public string GetPath()
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lornetec",
                "Create");
            // CreateDirectory does nothing when the folder already exists, so every call can run
            // it and the folder is there before anything writes the file.
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, "license.json");
        }
    }
}
