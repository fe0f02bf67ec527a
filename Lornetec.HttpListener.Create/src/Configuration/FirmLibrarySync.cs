using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Extensibility;
using log4net;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>
    /// The one place the firm's template library is refreshed.
    /// </summary>
    public sealed class FirmLibrarySync : IDisposable
    {
        public const string AuthorsFile = "authors.json";

        /// <summary>One sync at a time.</summary>
        private readonly SemaphoreSlim _one = new(1, 1);
        private readonly TemplateLibraryBackends _library;
        private readonly string _templatesRoot;
        private readonly string _journalPath;
        private readonly IReadOnlyDictionary<string, string> _libraryFiles;
        private readonly string _firmSettingsPath;
        private static readonly ILog Log = LogManager.GetLogger(typeof(FirmLibrarySync));

        public FirmLibrarySync(TemplateLibraryBackends library, string templatesRoot, string journalPath, string authorsPath)
        {
            _library = library;
            _templatesRoot = templatesRoot;
            _journalPath = journalPath;
            // With no authors path, no library files are copied and the firm settings path is
            // null. File names match case-insensitively.
            _libraryFiles = authorsPath is null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    // The authors list and the drafting aids are taken from the library
                    // folder into the same folder as the authors file.
                    [AuthorsFile] = authorsPath,
                    [DraftingAids.File] = Path.Combine(Path.GetDirectoryName(authorsPath) ?? string.Empty, DraftingAids.File),
                };
            // firm.json sits beside the authors file. For example, C:\Create\authors.json gives
            // C:\Create\firm.json.
            _firmSettingsPath = authorsPath is null ? null : Path.Combine(Path.GetDirectoryName(authorsPath) ?? string.Empty, "firm.json");
        }

        /// <summary>A description of the current library.</summary>
        public string Description => _library.Current?.Description;

        /// <summary>Whether the current library needs a Microsoft 365 sign-in.</summary>
        public bool NeedsMicrosoft365 => _library.Current?.NeedsMicrosoft365 ?? false;

        /// <summary>
        /// Null when no library is configured or no session could be opened.
        /// </summary>
        public async Task<LibrarySyncResult> SyncAsync(CancellationToken cancellationToken = default)
        {
            // The wait is taken before the try, so Release runs only after a successful wait. A
            // cancelled wait throws without releasing.
            await _one.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var backend = _library.Current;
                if (backend == null)
                    return null;

                // The session is opened read-only and disposed when this method returns, after the
                // sync has finished.
                using var session = await backend.OpenAsync(forWriting: false, cancellationToken).ConfigureAwait(false);
                if (session == null)
                    return null;

                var result = await new TemplateLibrarySync(session, _templatesRoot, _journalPath, _libraryFiles, 4, firmSettingsPath: _firmSettingsPath).SyncAsync(cancellationToken).ConfigureAwait(false);
                // The backend description is logged with the counts so each run can be traced to
                // its library.
                Log.Info($"Firm library {backend.Description}: {result.VersionsInstalled} version(s) installed, {result.Withdrawn} withdrawn, {result.Problems.Count} problem(s)");
                return result;
            }
            finally
            {
                _one.Release();
            }
        }

        public void Dispose() => _one.Dispose();
    }
}
