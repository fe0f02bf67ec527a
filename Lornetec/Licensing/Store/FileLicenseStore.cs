/*
 * Keeps the licence as one JSON file at the path the provider gives. Load returns null instead of
 * throwing for a missing, unreadable or malformed file. Save writes a temporary file next to the
 * target and moves it over the old one.
 */
using log4net;
using Newtonsoft.Json;

namespace Lornetec.Licensing.Store;

/// <summary>The licence as a JSON file at the path the provider gives.</summary>
public sealed class FileLicenseStore : ILicenseStore
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(FileLicenseStore));

    private readonly IPersistentLicensePathProvider _path;

    public FileLicenseStore(IPersistentLicensePathProvider path) => _path = path;

    public StoredLicense? Load()
    {
        string path = _path.GetPath();
        try
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<StoredLicense>(File.ReadAllText(path)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"The licence file {path} could not be read.", exception);
            return null;
        }
    }

    public void Save(StoredLicense licence)
    {
        string path = _path.GetPath();
        string temporary = path + ".tmp";
        // Writing beside the target and then moving it keeps readers from seeing a half-written
        // licence. A failed write leaves the previous file in place.
        File.WriteAllText(temporary, JsonConvert.SerializeObject(licence));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// File.Delete does nothing when the file is absent, so deleting twice is harmless.
    /// </summary>
    public void Delete() => File.Delete(_path.GetPath());
}
