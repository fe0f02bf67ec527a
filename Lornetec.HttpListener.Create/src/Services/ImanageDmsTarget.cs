/*
 * Files Word documents into iManage Work through IImanageWork, and turns locators, Work Desktop
 * file paths and matter records into iManage document, workspace and folder ids. A filing either
 * adds a version to the document it came from, or finds the matter's workspace and a folder inside
 * it, builds the profile, asks for any fields the class requires, and then files a new document.
 * Workspaces are found by a stored workspace id, or else by searching the libraries the user can
 * reach. Class and label rules are read per library and kept in _rules for a day. Every iManage
 * sign-out or refusal is turned into a DmsTargetException with advice for the user and a reason
 * code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services
{

    /// <summary>
    /// iManage Work as a place to file documents, through iManage's own API.
    /// </summary>
    public sealed partial class ImanageDmsTarget : IDmsTarget
    {

        /// <summary>
        /// Set only by the constructor, in parameter order: cmd from work, cme from library, cmf
        /// from connection, cmg from label, cmh from folder, cmi from profile.
        /// </summary>
        private IImanageWork cmd;
        private string cme;
        private string cmf;
        private string cmg;
        private string cmh;
        /// <summary>
        /// Invoked on each call to Profile and ProfileShownAsync rather than once, so the mapping
        /// it returns is read fresh for every filing.
        /// </summary>
        private Func<IReadOnlyDictionary<string, string>> cmi;

        /// <summary>
        /// The profile fields a filing may set.
        /// </summary>
        public static readonly IReadOnlyList<string> WritableFields = new[] { "class", "subclass", "author", "operator", "comment" }.Concat(Enumerable.Range(1, 30).Select(number => $"custom{number}")).ToList();

        /// <summary>
        /// Folder filed to when none is configured.
        /// </summary>
        public const string DefaultFolder = "Documents";

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ImanageDmsTarget));

        /// <summary>
        /// A document's name is limited in length, so a longer name is cut down rather than sent.
        /// </summary>
        private const int MaxName = 254;
        /// <summary>
        /// A locator whose text starts with this prefix names a workspace, not a document;
        /// DocumentIdOf rejects such locators and WorkspaceIdOf accepts only them.
        /// </summary>
        public const string WorkspacePrefix = "workspace:";
        private const string StillOpen = "The document is still open in Word.";

        /// <summary>
        /// Shown when the filed document has no desktop link to reopen it in Word.
        /// </summary>
        public const string WorkDesktopNeeded = "The copy open here isn't saved to iManage. Open in iManage to keep editing there. For IT: with iManage Work Desktop, Word opens the iManage copy instead.";
        private const string SendLogs = "If it keeps happening, send your logs from Lornetec Create's Settings, Support, Export logs.";
        /// <summary>
        /// How long RulesAsync keeps one library's classes and labels before it asks iManage again.
        /// </summary>
        private static readonly TimeSpan RulesKept = TimeSpan.FromDays(1);

        /// <summary>
        /// Keyed by library name and compared case-insensitively, so "LIB" and "lib" share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, (DateTimeOffset Read, IReadOnlyList<ImanageClass> Classes, IReadOnlyDictionary<string, string> Labels)> _rules = new Dictionary<string, (DateTimeOffset Read, IReadOnlyList<ImanageClass> Classes, IReadOnlyDictionary<string, string> Labels)>(StringComparer.OrdinalIgnoreCase);

        /// <param name="profile">
        /// What the firm fills each field with. Read each time a document is filed, so a mapping
        /// changed later takes effect; <c>null</c> or empty for the usual mapping.
        /// </param>
        public ImanageDmsTarget(
            IImanageWork work,
            string library,
            string connection,
            string label,
            string? folder = null,
            Func<IReadOnlyDictionary<string, string>>? profile = null)
        {
            // The values are stored as given, with no checks; the DocIdOfAsync and SearchedAsync
            // code treats an empty cme as no configured library.
            cmd = work;
            cme = library;
            cmf = connection;
            cmg = label;
            cmh = folder;
            cmi = profile;
        }

        public string Id => "imanage";
        public string Label => cmg;
        public string? Connection => cmf;

        public bool ChoosesFolders => true;

        public bool ChoosesDocuments => true;

        /// <summary>
        /// The iManage document a Work Desktop copy's address names, by the number and version in
        /// its file name, in the configured library or else the only one searched; nothing when
        /// that can't be told.
        /// </summary>
        public async Task<OpenDocId?> DocIdOfAsync(string address, CancellationToken cancellationToken)
        {
            // Slashes are turned into backslashes first, so a path written with either separator
            // passes the Work Desktop folder test.
            var path = address.Replace('/', '\\');
            Match? name = null;
            if (path.Contains(@"\iManage\Work\", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "...\iManage\Work\Recent\Memo (1234.5).docx" gives number "1234"
                // and version "5"; a path outside an iManage\Work folder leaves name null.
                name = WorkDesktopName().Match(Path.GetFileName(path));
            }

            if (name == null || name.Success == false)
            {
                return null;
            }

            // The configured library is used when there is one; otherwise OnlyLibraryAsync
            // supplies a library only if the search covers exactly one.
            var library = cme.Length > 0 ? cme : await OnlyLibraryAsync(cancellationToken).ConfigureAwait(false);
            if (library == null)
            {
                return null;
            }

            // Continuing the example with library "LIB", the id becomes "LIB!1234.5".
            var id = $"{library}!{name.Groups["number"].Value}.{name.Groups["version"].Value}";
            ImanageProfile? profile = null;
            try
            {
                // A sign-out or refusal is swallowed, so the id is still returned, just without a
                // client or matter.
                profile = await cmd.ProfileAsync(id, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception attributes) when (attributes is ImanageSignedOutException or ImanageRefusedException)
            {
            }

            return new OpenDocId(DocIdStamp.Imanage(id), profile?.Client, profile?.Matter);
        }

        private async Task<string?> OnlyLibraryAsync(CancellationToken cancellationToken)
        {
            try
            {
                var (libraries, _) = await SearchedAsync(cancellationToken).ConfigureAwait(false);
                // Two or more libraries make the document's library ambiguous, so the result is
                // null, the same as for none.
                return libraries.Count == 1 ? libraries[0] : null;
            }
            catch (Exception searched) when (searched is ImanageSignedOutException or ImanageRefusedException)
            {
                return null;
            }
        }

        /// <summary>
        /// A Work Desktop file name: the document's number and version in brackets, then the extension.
        /// </summary>
        [GeneratedRegex(@"\((?<number>\d+)\.(?<version>\d+)\)\.\w+$", RegexOptions.CultureInvariant)]
        private static partial Regex WorkDesktopName();

        public async Task<ChosenDocument?> ChooseDocumentAsync(MatterRecord? matter, CancellationToken cancellationToken)
        {
            try
            {
                // WorkspaceOf gives null when the matter has no iManage workspace locator, and in
                // that case the picker is opened with no workspace.
                var document = await cmd.PickDocumentAsync(WorkspaceOf(matter), cancellationToken).ConfigureAwait(false);
                return document == null ? null : new ChosenDocument(new DmsLocation(Id, document.Id).Qualified, document.Name);
            }
            catch (ImanageSignedOutException)
            {
                throw new DmsTargetException($"Sign in to {cmg} from Lornetec Create's Settings, under Connections, to choose a document.", reason: "signedOut");
            }
            catch (ImanageRefusedException refused)
            {
                // Said appends the HTTP status and code, if any, and Unreachable decides whether
                // the reason is "network".
                throw new DmsTargetException($"{cmg}'s file picker did not open. {SendLogs}" + Said(refused), reason: refused.Unreachable ? "network" : "other");
            }
        }

        private static string? WorkspaceOf(MatterRecord? matter) => WorkspaceIdOf(matter?.Folder);

        private static string? WorkspaceIdOf(DmsLocation? location)
        {
            // Accepts only an "imanage" location whose text is the prefix followed by a valid id;
            // "workspace:LIB!42" gives "LIB!42", while "workspace:LIB!042" fails the regex because
            // the number may not start with 0.
            if (location is not null && location.TargetId == "imanage" && location.Locator.StartsWith(WorkspacePrefix, StringComparison.Ordinal) && WorkspaceId().IsMatch(location.Locator[WorkspacePrefix.Length..]))
            {
                return location.Locator[WorkspacePrefix.Length..];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// An iManage workspace id: the library's name, an exclamation mark, the number.
        /// </summary>
        [GeneratedRegex(@"^\w+![1-9]\d*$", RegexOptions.CultureInvariant)]
        private static partial Regex WorkspaceId();

        /// <summary>
        /// The workspace a value names by its id, or nothing when it isn't one.
        /// </summary>
        public static DmsLocation? WorkspaceFolder(string value) => WorkspaceId().IsMatch(value.Trim()) ? Workspace(value.Trim()) : null;

        public async Task<ChosenFolder?> ChooseFolderAsync(MatterRecord matter, CancellationToken cancellationToken)
        {
            var inside = WorkspaceOf(matter);
            try
            {
                var id = await cmd.PickFolderAsync(inside, cancellationToken).ConfigureAwait(false);
                // A null id means the picker returned no folder, and that gives a null result, not
                // an error.
                return id == null ? null : new ChosenFolder(new DmsLocation(Id, id).Qualified, cmg + ", the folder you chose");
            }
            catch (ImanageSignedOutException)
            {
                throw new DmsTargetException($"Sign in to {cmg} from Lornetec Create's Settings, under Connections, to choose a folder.", reason: "signedOut");
            }
            catch (ImanageRefusedException refused)
            {
                throw new DmsTargetException($"{cmg}'s folder picker did not open. {SendLogs}" + Said(refused), reason: refused.Unreachable ? "network" : "other");
            }
        }

        /// <summary>
        /// The inverse of WorkspaceIdOf: "LIB!42" becomes the location "imanage" /
        /// "workspace:LIB!42".
        /// </summary>
        public static DmsLocation Workspace(string workspaceId) => new DmsLocation("imanage", WorkspacePrefix + workspaceId);

        /// <summary>
        /// Whether a locator names an iManage document.
        /// </summary>
        public bool Owns(string locator) => DocumentIdOf(locator) != null;

        public string? DesktopWordAddress(string locator)
        {
            var id = DocumentIdOf(locator);
            // DesktopLink can return null; FileAsync treats that as the document having no desktop
            // link.
            return id == null ? null : cmd.DesktopLink(id);
        }

        /// <summary>
        /// Whether a copy open in Word under Work Desktop's naming carries this document's number.
        /// </summary>
        public bool IsOpenCopyOf(string locator, string address)
        {
            // Only the document number is compared, not the version, so an open copy of
            // "LIB!1234.3" still counts for a locator naming "LIB!1234.5".
            var id = DocumentIdOf(locator);
            var path = address.Replace('/', '\\');
            if (id != null && path.Contains(@"\iManage\Work\", StringComparison.OrdinalIgnoreCase))
            {
                var match = WorkDesktopName().Match(Path.GetFileName(path));
                if (match != null && match.Success)
                {
                    // For id "LIB!1234.5" the text after '!' is "1234.5", and its part before the
                    // first '.' is "1234", which must equal the number in the open file's name.
                    return id[(id.IndexOf('!') + 1)..].Split('.')[0] == match.Groups["number"].Value;
                }
            }

            return false;
        }

        public Task<FiledDocument?> FileAsync(MatterRecord matter, DmsLocation folder, string fileName, byte[] docx, CancellationToken cancellationToken)
        {
            // This overload carries only the matter, folder, name and bytes, so no previous
            // document, stamp or profile fields are set and the new-document branch is taken.
            return FileAsync(new DmsFiling { Matter = matter, Folder = folder, FileName = fileName, Docx = docx }, cancellationToken);
        }

        /// <summary>
        /// Files a document: as a new version of the iManage document it came from, or else as a
        /// new document in the matter's workspace folder, asking first for any profile fields the
        /// document's class requires.
        /// </summary>
        public async Task<FiledDocument?> FileAsync(DmsFiling filing, CancellationToken cancellationToken)
        {
            // previous is a document id only when the filing names an earlier iManage document;
            // any other locator leaves it null and the filing goes in as a new document.
            var stem = Filing.StemOf(filing.FileName);
            var previous = filing.Previous is { } address ? DocumentIdOf(address) : null;
            try
            {
                string accepted;
                string filedTo;
                string? notice = null;
                bool versionStamped = false;
                // A previous id with no version after its '!' (such as "LIB!1234") is filed as a
                // new document, not as a version.
                if (previous != null && HasVersion(previous))
                {
                    var bytes = filing.Docx;
                    var stamp = filing.Stamp;
                    if (stamp != null)
                    {
                        // The stamp is built for the version this filing expects to create:
                        // previous "LIB!1234.5" is stamped as "LIB!1234.6" and the stamped bytes
                        // replace filing.Docx.
                        var stampedAs = (VersionOf(previous) + 1);
                        bytes = stamp(DocIdStamp.Imanage($"{previous.Substring(0, previous.LastIndexOf('.'))}.{stampedAs}"));
                        versionStamped = true;
                    }

                    // A new version carries only name and extension, and it isn't checked for
                    // missing profile fields.
                    accepted = await cmd.FileVersionAsync(previous, Profile(filing, stem, workspace: null, newVersion: true), bytes, cancellationToken).ConfigureAwait(false);
                    filedTo = $"{cmg}, {filing.Matter?.Number ?? cme}";
                }
                else
                {
                    // FolderAsync may also have made a folder or fallen back to the nearest one,
                    // and missing then carries the notice shown to the user.
                    var (folder, workspace, shows, missing) = await FolderAsync(filing, cancellationToken).ConfigureAwait(false);
                    notice = missing;
                    var user = await UserIdAsync(cancellationToken).ConfigureAwait(false);
                    var fields = Profile(filing, stem, workspace, newVersion: false, user);
                    // Missing fields are checked against the library of the folder being filed to,
                    // taken from its id.
                    var missingQuestions = await MissingAsync(fields, LibraryIn(folder), cancellationToken).ConfigureAwait(false);
                    if (missingQuestions.Count > 0)
                    {
                        // Thrown inside the try but not caught below, so ProfileNeededException
                        // reaches the caller with the questions, and nothing has been filed.
                        throw new ProfileNeededException(cmg + " needs " + string.Join(", ", missingQuestions.Select(question => question.Label)) + " before it files this document.", missingQuestions);
                    }

                    accepted = await cmd.FileAsync(LibraryIn(folder), folder, fields, filing.Docx, cancellationToken).ConfigureAwait(false);
                    filedTo = $"{cmg}, {shows}";
                }

                var desktop = cmd.DesktopLink(accepted);
                var webUrl = cmd.WebLink(accepted);
                return new FiledDocument
                {
                    Label = filedTo,
                    Version = VersionOf(accepted),
                    WebUrl = webUrl,
                    Locator = new DmsLocation(Id, accepted).Qualified,
                    ReopensInWord = desktop != null,
                    Notice = string.Join(" ", new[] { notice, desktop == null ? WorkDesktopNeeded : null }.OfType<string>()) is { Length: > 0 } joined ? joined : null,
                    DocId = DocIdStamp.Imanage(accepted),
                    Stamped = versionStamped && VersionOf(accepted) == VersionOf(previous!) + 1,
                };
            }
            catch (ImanageSignedOutException)
            {
                throw SignInToFile();
            }
            catch (ImanageRefusedException refused)
            {
                // The bool tells Refusal whether a version was being added, which changes the
                // wording for 403, 404 and 409/423.
                throw Refusal(refused, previous != null);
            }
        }

        /// <summary>
        /// Reads the bytes iManage holds for the document version a locator names.
        /// </summary>
        public async Task<byte[]> ReadAsync(string locator, CancellationToken cancellationToken)
        {
            // Fails before any call to iManage when the locator doesn't name an iManage document.
            var id = DocumentIdOf(locator) ?? throw new DmsTargetException($"The earlier document was not filed to {cmg}.", reason: null);
            try
            {
                var bytes = await cmd.ReadAsync(id, cancellationToken).ConfigureAwait(false);
                // The whole document has already been read when the limit is checked; anything
                // over 268,435,456 bytes is refused instead of returned.
                return bytes.Length > 256L * 1024 * 1024 ? throw new DmsTargetException("The earlier document is larger than 256 MB, more than Create reads.", reason: null) : bytes;
            }
            catch (ImanageSignedOutException)
            {
                throw new DmsTargetException("Sign in to " + cmg + " from Lornetec Create's Settings, under Connections, to open the earlier document.", reason: "signedOut");
            }
            catch (ImanageRefusedException refused)
            {
                // Statuses are checked before Unreachable, so a 401, 403 or 404 gets its own
                // advice even when Unreachable is also set.
                var (reason, advice) = refused.Status switch
                {
                    401 => ("signedOut", $"Sign in to {cmg} again from Lornetec Create's Settings, under Connections, then try again."),
                    403 => ("denied", "Your iManage account cannot open it. Ask your records team for access."),
                    404 => ("notFound", "It may have been deleted or moved. Choose another, or fill in the form."),
                    _ => refused.Unreachable ? ("network", "Check you are connected to the firm's network, then try again.") : ("other", SendLogs),
                };

                throw new DmsTargetException($"The earlier document could not be opened from {cmg}. {advice}{Said(refused)}", reason: reason);
            }
        }

        /// <summary>
        /// Whether the document a locator names still exists in iManage: <c>null</c> when the
        /// answer isn't known.
        /// </summary>
        public async Task<bool?> ExistsAsync(string locator, CancellationToken cancellationToken)
        {
            var id = DocumentIdOf(locator);
            if (id == null)
            {
                // A locator that doesn't name an iManage document counts as not existing, not as
                // unknown.
                return false;
            }

            try
            {
                return await cmd.ExistsAsync(id, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Any exception, cancellation included, gives null: the existence of the document
                // is then unknown.
                return null;
            }
        }

        /// <summary>
        /// Removes the document a locator names from iManage.
        /// </summary>
        public async Task DeleteAsync(string locator, CancellationToken cancellationToken)
        {
            var id = DocumentIdOf(locator) ?? throw new DmsTargetException($"That document was not filed to {cmg}, so nothing was removed.", reason: null);
            try
            {
                await cmd.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
            }
            catch (ImanageSignedOutException)
            {
                throw new DmsTargetException($"Sign in to {cmg} to remove {id}: open Lornetec Create's Settings, choose Sign in beside {cmg} under Connections.", reason: "signedOut");
            }
            catch (ImanageRefusedException refused)
            {
                // Only a 403 is reported as "denied"; every other refusal is "other".
                throw new DmsTargetException($"{cmg} did not remove {id}{Said(refused)}.", reason: refused.Status == 403 ? "denied" : "other");
            }
        }

        private DmsTargetException SignInToFile() => new DmsTargetException($"Sign in to {cmg} to file this document: open Lornetec Create's Settings, choose Sign in beside {cmg} under Connections, then file again. {StillOpen}", reason: "signedOut");

        private DmsTargetException Refusal(ImanageRefusedException refused, bool newVersion)
        {
            // An unreachable server is reported before any status is looked at.
            if (refused.Unreachable)
            {
                return new DmsTargetException($"{cmg} could not be reached. Check you are connected to the firm's network, then file again. The document is still open in Word.", reason: "network");
            }

            // Arms are tried in order, so a 400 with code "NRC_INVALID_PARAM" from one of the
            // three workspace operations is reported as a bad workspace link before the general
            // 400/422 arm is reached.
            var (reason, advice) = refused.Status switch
            {
                401 => ("signedOut", $"{cmg} no longer accepts your sign-in. Sign in again from Lornetec Create's Settings, under Connections, then file again."),
                403 => ("denied", newVersion ? $"Your iManage account cannot add a version to this document in {cmg}. Ask your records team for access." : $"Your iManage account cannot add documents to the matter's folder in {cmg}. Ask your records team for access to the workspace."),
                404 => ("notFound", newVersion ? $"The earlier copy of this document is no longer in {cmg}. Ask your records team whether it was moved or deleted." : $"{cmg} could not find the folder to file to. It may have been moved or removed: ask your records team."),
                409 or 423 => ("conflict", newVersion ? $"{cmg} adds no version while the document is checked out. If you opened it from iManage in Word, it is checked out to you: save there with Ctrl+S to keep your changes in iManage, as Create cannot file a version from that copy yet. If someone else has it, ask them to check it in, then file again." : $"The document is checked out or locked in {cmg}. Check it in there, then file again."),
                413 => ("tooLarge", $"The document is larger than {cmg} accepts."),
                400 when refused.Code == "NRC_INVALID_PARAM" && refused.Operation is "GetWorkspace" or "GetWorkspaceChildren" or "CreateWorkspaceFolder" => ("invalid", $"{cmg} did not accept the matter's link to its workspace, so the document was not filed. Your Create administrator should check, in Firm settings, Matters, that the folder documents file to is the workspace's id."),
                400 or 422 => ("invalid", $"{cmg} refused the document's details. Your iManage administrator may need to set a document class for this connection in Firm settings."),
                _ => ("other", $"{cmg} did not take the document. Try again in a minute. {SendLogs}"),
            };

            return new DmsTargetException(advice + " The document is still open in Word." + Said(refused), reason: reason);
        }

        /// <summary>
        /// For status 403 and code "X" this gives " (iManage: HTTP 403, X)"; with no status it adds
        /// nothing.
        /// </summary>
        private static string Said(ImanageRefusedException refused) => refused.Status is int status ? $" (iManage: HTTP {status}{(refused.Code != null ? ", " + refused.Code : string.Empty)})" : string.Empty;

        private async Task<(string Id, ImanageWorkspace? Workspace, string Shows, string? Missing)> FolderAsync(DmsFiling filing, CancellationToken cancellationToken)
        {
            // A folder already chosen in iManage that isn't a workspace is filed to as it is; its
            // locator is both the id and the text shown, and no workspace is read.
            if (filing.Folder is { TargetId: "imanage" } given && !given.Locator.StartsWith(WorkspacePrefix, StringComparison.Ordinal))
            {
                return (given.Locator, null, given.Locator, null);
            }

            // Every other case needs the matter, because the folder is found inside the matter's
            // workspace.
            var matter = filing.Matter ?? throw new DmsTargetException("Choose the matter before filing to " + cmg + ": a document there files to its matter's workspace.", reason: "invalid");
            // The filing's folder comes before the matter's; if neither is a workspace locator,
            // workspaceId is null and the workspace is found by search.
            var workspaceId = WorkspaceIdOf(filing.Folder ?? matter.Folder);
            var read = workspaceId == null ? null : await ReadWorkspaceAsync(workspaceId, cancellationToken).ConfigureAwait(false);
            var workspace = workspaceId == null ? await WorkspaceOfAsync(matter, cancellationToken).ConfigureAwait(false) : read ?? new ImanageWorkspace(workspaceId, matter.Number, null, null, null, null, null, null);
            var path = FolderPath(cmh);
            var folders = await cmd.FoldersAsync(workspace.Id, cancellationToken).ConfigureAwait(false);
            if (folders.Count == 0)
            {
                // A workspace with no folders at all gets a Documents folder made in it.
                folders = await MadeFolderAsync(workspace.Id, matter, cancellationToken).ConfigureAwait(false);
            }

            var found = Named(folders, path[0]);
            // When the first configured folder is not found, the workspace's first folder is used
            // and the deeper path parts are skipped.
            var chosen = found ?? folders[0];
            var named = new List<string> { chosen.Name };
            // The notice is given only when cmh names a folder; with nothing configured, falling
            // back from Documents passes silently.
            string? missing = found == null && !string.IsNullOrWhiteSpace(cmh) ? MissingFolder(matter, path[0], null, chosen.Name) : null;
            foreach (var part in found != null ? path.Skip(1) : Enumerable.Empty<string>())
            {
                // Walks down one level per path part; at the first part that is missing it stops
                // and files to the deepest folder found so far.
                var below = Named(await cmd.SubfoldersAsync(chosen.Id, cancellationToken).ConfigureAwait(false), part);
                if (below == null)
                {
                    missing = MissingFolder(matter, part, string.Join(" / ", named), string.Join(" / ", named));
                    break;
                }

                chosen = below;
                named.Add(below.Name);
            }

            return (chosen.Id, workspaceId == null ? workspace : read, matter.Number + " / " + string.Join(" / ", named), missing);
        }

        private async Task<IReadOnlyList<ImanageFolder>> MadeFolderAsync(string workspaceId, MatterRecord matter, CancellationToken cancellationToken)
        {
            try
            {
                // Only a refusal is caught here; a sign-out passes up to FileAsync and becomes the
                // sign-in message.
                var made = await cmd.MakeFolderAsync(workspaceId, ImanageDmsTarget.DefaultFolder, cancellationToken).ConfigureAwait(false);
                Log.Info($"{cmg}: made a {ImanageDmsTarget.DefaultFolder} folder ({made.Id}) in the matter's workspace");
                return new[] { made };
            }
            catch (ImanageRefusedException refused)
            {
                // After a refusal the folders are listed again, and any that now exist are used;
                // only a still-empty workspace ends the filing.
                var after = await cmd.FoldersAsync(workspaceId, cancellationToken).ConfigureAwait(false);
                return after is { Count: > 0 } ? after : throw new DmsTargetException($"The {matter.Number} workspace in {cmg} has no folder, and iManage wouldn't let Create make one{Said(refused)}, so this document was not filed. A folder is needed: ask your records team to add {ImanageDmsTarget.DefaultFolder} to it. {StillOpen}", reason: "notFound");
            }
        }

        private async Task<string?> UserIdAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Failing to read the user is not fatal: a null user just leaves the
                // "imanage.user" mapping empty.
                return await cmd.UserIdAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception me) when (me is ImanageSignedOutException or ImanageRefusedException)
            {
                return null;
            }
        }

        private async Task<ImanageWorkspace?> ReadWorkspaceAsync(string workspaceId, CancellationToken cancellationToken)
        {
            try
            {
                return await cmd.WorkspaceAsync(workspaceId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception me) when (me is ImanageSignedOutException or ImanageRefusedException)
            {
                return null;
            }
        }

        private string MissingFolder(MatterRecord matter, string folder, string? under, string filedTo)
        {
            // The log gives no matter number or folder names; only the message for the user names
            // them.
            Log.Warn(cmg + ": the matter's workspace has no folder of the configured name" + (under == null ? "" : " in the folder above it") + "; filed to the nearest one");
            return $"The {matter.Number} workspace has no {folder} folder{(under == null ? "" : " in " + under)}, so it was filed to {filedTo}. Ask your records team to add {folder} to the workspace.";
        }

        /// <summary>
        /// "Documents/Drafts" or "Documents\\Drafts" gives ["Documents", "Drafts"]; null gives
        /// ["Documents"], and so does a value with only separators and spaces, since all its parts
        /// are dropped.
        /// </summary>
        private static string[] FolderPath(string? folder) => (folder ?? DefaultFolder).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } parts ? parts : new[] { DefaultFolder };

        /// <summary>
        /// The first folder whose name matches, ignoring case; null when none does.
        /// </summary>
        private static ImanageFolder? Named(IReadOnlyList<ImanageFolder> folders, string name) => folders.FirstOrDefault(each => string.Equals(each.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Finds the matter's workspace in the libraries searched: by client and matter number,
        /// then by a name holding the matter's number as a whole word. Exactly one must match.
        /// </summary>
        private async Task<ImanageWorkspace> WorkspaceOfAsync(MatterRecord matter, CancellationToken cancellationToken)
        {
            // An empty client number becomes null, so the search doesn't filter by client.
            var client = matter.ClientNumber.Length > 0 ? matter.ClientNumber : null;
            var (libraries, note) = await SearchedAsync(cancellationToken).ConfigureAwait(false);
            // Only used in the messages below to say where the search looked.
            var searched = libraries.Count switch
            {
                0 => "its libraries",
                1 => libraries[0],
                _ => string.Join(", ", libraries),
            };

            var why = note == null ? string.Empty : " " + note;
            IReadOnlyList<ImanageWorkspace> matching = Array.Empty<ImanageWorkspace>();
            // Tries the full number, then the number without its client prefix; Distinct makes
            // this a single search when both are the same. It stops at the first that finds
            // anything.
            foreach (var number in new[] { matter.Number, MatterPart(matter) }.Distinct(StringComparer.Ordinal))
            {
                matching = await SearchInAsync(libraries, new ImanageWorkspaceSearch(client, number, null), cancellationToken).ConfigureAwait(false);
                if (matching.Count > 0)
                {
                    break;
                }
            }

            if (matching.Count == 0)
            {
                var named = new List<ImanageWorkspace>();
                // The name search can match more widely, so each result is kept only if its name
                // holds the matter number as a whole word.
                named.AddRange((await SearchInAsync(libraries, new ImanageWorkspaceSearch(null, null, matter.Number), cancellationToken).ConfigureAwait(false)).Where(workspace => Names(workspace.Name, matter.Number)));
                matching = named;
            }

            // Exactly one match is filed to; none or several throw, and nothing is filed.
            return matching.Count switch
            {
                1 => matching[0],
                0 => throw new DmsTargetException($"{cmg} has no workspace for matter {matter.Number} in {searched}, so this document was not filed anywhere.{why} Keep it open in Word and save it yourself, and ask your records team to open the workspace or check the matter's number.", reason: "notFound"),
                _ => throw new DmsTargetException($"{cmg} has {matching.Count} workspaces for matter {matter.Number} in {searched}, so Create cannot tell which to file to and filed it nowhere. {StillOpen} Ask your records team to merge them.", reason: "conflict"),
            };
        }

        private async Task<IReadOnlyList<ImanageWorkspace>> SearchInAsync(IReadOnlyList<string> libraries, ImanageWorkspaceSearch search, CancellationToken cancellationToken)
        {
            var found = new List<ImanageWorkspace>();
            foreach (var library in libraries)
            {
                // Libraries are searched one after another and the results are joined; a failure
                // in any library ends the whole search.
                found.AddRange(await cmd.WorkspacesAsync(library, search, cancellationToken).ConfigureAwait(false));
            }

            return found;
        }

        private string LibraryIn(string id)
        {
            var bang = id.IndexOf('!', StringComparison.Ordinal);
            // "LIB!123" gives "LIB"; an id with no '!' or starting with one falls back to cme.
            return bang > 0 ? id.Substring(0, bang) : cme;
        }

        private async Task<(IReadOnlyList<string> Libraries, string? Note)> SearchedAsync(CancellationToken cancellationToken)
        {
            var access = await cmd.AccessAsync(cancellationToken).ConfigureAwait(false);
            // The libraries iManage reports come first; then the configured library; then none,
            // which leaves WorkspaceOfAsync with nothing to search.
            var libraries = access.Libraries is { Count: > 0 } known ? known : cme.Length > 0 ? new[] { cme } : Array.Empty<string>();
            return (libraries, access.Note);
        }

        /// <summary>
        /// The lookarounds refuse a letter or digit on either side: "42" matches "Lease 42 renewal"
        /// but not "1042". Escape lets the number hold characters such as '.'; the one-second
        /// timeout limits matching time.
        /// </summary>
        private static bool Names(string name, string number) => System.Text.RegularExpressions.Regex.IsMatch(name, "(?<![\\p{L}\\p{N}])" + System.Text.RegularExpressions.Regex.Escape(number) + "(?![\\p{L}\\p{N}])", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

        /// <summary>
        /// Client "100" and number "100-0042" give "0042"; if the number lacks the "100-" prefix it
        /// is returned unchanged.
        /// </summary>
        private static string MatterPart(MatterRecord matter) => matter.ClientNumber.Length > 0 && matter.Number.StartsWith(matter.ClientNumber + "-", StringComparison.OrdinalIgnoreCase) ? matter.Number.Substring(matter.ClientNumber.Length + 1) : matter.Number;

        public async Task<IReadOnlyList<ProfileShown>> ProfileShownAsync(DmsFiling filing, CancellationToken cancellationToken)
        {
            // The workspace is read only from a stored workspace id; no search is made, so a
            // matter without one is previewed with no workspace values.
            var workspace = WorkspaceOf(filing.Matter) is { } inWorkspace ? await ReadWorkspaceAsync(inWorkspace, cancellationToken).ConfigureAwait(false) : null;
            var stem = Filing.StemOf(filing.FileName);
            var fields = Profile(filing, stem, workspace, newVersion: false, await UserIdAsync(cancellationToken).ConfigureAwait(false));
            IReadOnlyList<ImanageClass>? classes = null;
            IReadOnlyDictionary<string, string>? labels = null;
            var missing = Array.Empty<ProfileQuestion>() as IReadOnlyList<ProfileQuestion>;
            try
            {
                // Uses the stored workspace's library, else cme, which may differ from the folder
                // FileAsync files to in the end.
                var inLibrary = WorkspaceOf(filing.Matter) is { } workspaceId ? LibraryIn(workspaceId) : cme;
                (classes, labels) = await RulesAsync(inLibrary, cancellationToken).ConfigureAwait(false);
                missing = await MissingAsync(fields, inLibrary, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception attributes) when (attributes is ImanageSignedOutException or ImanageRefusedException)
            {
            }

            var map = cmi?.Invoke() ?? new Dictionary<string, string>();
            var order = WritableFields.ToList();
            var shown = new List<ProfileShown>();
            // Name, extension and empty values are left out. Fields are ordered by their place in
            // WritableFields, and a key not in that list gets -1 and sorts first. A class is shown
            // as "Description (ID)" when the library knows it.
            shown.AddRange(fields.Where(field => field.Key is not ("name" or "extension") && field.Value.Length > 0).OrderBy(field => order.IndexOf(field.Key)).Select(field => new ProfileShown(labels?.GetValueOrDefault(field.Key) ?? FieldWords(field.Key), field.Key == "class" && classes?.FirstOrDefault(each => string.Equals(each.Id, field.Value, StringComparison.OrdinalIgnoreCase)) is { } inClass ? inClass.Description + " (" + inClass.Id + ")" : field.Value, ProfileValues.IsFirmConstant(map.GetValueOrDefault(field.Key)), field.Key, false, null)));
            // Missing questions come after the filled fields, with an empty value and a flag that
            // marks them as asked; an empty choice list is passed as null.
            shown.AddRange(missing.Select(question => new ProfileShown(question.Label, string.Empty, false, question.Field, true, question.Choices.Count > 0 ? question.Choices : null)));
            return shown;
        }

        /// <summary>
        /// The library's document classes and custom field labels, kept for a day. Whatever was
        /// read before iManage refused, without keeping it.
        /// </summary>
        private async Task<(IReadOnlyList<ImanageClass> Classes, IReadOnlyDictionary<string, string> Labels)> RulesAsync(string inLibrary, CancellationToken cancellationToken)
        {
            // A cached entry younger than a day is returned without any call to iManage.
            if (_rules.TryGetValue(inLibrary, out var cached) && DateTimeOffset.UtcNow - cached.Read < RulesKept)
            {
                return (cached.Classes, cached.Labels);
            }

            IReadOnlyList<ImanageClass>? classes = null;
            IReadOnlyDictionary<string, string>? labels = null;
            try
            {
                classes = await cmd.ClassesAsync(inLibrary, cancellationToken).ConfigureAwait(false);
                labels = await cmd.CustomFieldLabelsAsync(inLibrary, cancellationToken).ConfigureAwait(false);
            }
            catch (ImanageRefusedException)
            {
                // If ClassesAsync was refused both values are null; if only the labels were
                // refused, the classes come back without labels. Nothing is cached, so the next
                // call asks again.
                return (classes, labels);
            }

            _rules[inLibrary] = (DateTimeOffset.UtcNow, classes, labels);
            return (classes, labels);
        }

        /// <summary>
        /// What a field iManage gave no label is shown as: its id with the first letter
        /// capitalised, "custom3" as "Custom 3".
        /// </summary>
        private static string FieldWords(string field) => field.StartsWith("custom", StringComparison.Ordinal) ? "Custom " + field.Substring("custom".Length) : char.ToUpperInvariant(field[0]) + field.Substring(1);

        /// <summary>
        /// What the person filing left to be asked: the subclass when the class requires one and
        /// none is set, and whatever of <see cref="ImanageClass.RequiredFields"/> the profile has
        /// nothing for, worded by the library's labels.
        /// </summary>
        private async Task<IReadOnlyList<ProfileQuestion>> MissingAsync(IReadOnlyDictionary<string, string> fields, string inLibrary, CancellationToken cancellationToken)
        {
            var classId = fields.GetValueOrDefault("class");
            // With no class set there is nothing to check against, so nothing is asked.
            if (classId is not { Length: > 0 })
            {
                return Array.Empty<ProfileQuestion>();
            }

            var (classes, labels) = await RulesAsync(inLibrary, cancellationToken).ConfigureAwait(false);
            var filingClass = classes?.FirstOrDefault(each => string.Equals(each.Id, classId, StringComparison.OrdinalIgnoreCase));
            // A class the library doesn't list, or a class list that couldn't be read, also gives
            // no questions.
            if (filingClass == null)
            {
                return Array.Empty<ProfileQuestion>();
            }

            var subclassId = fields.GetValueOrDefault("subclass");
            // A subclass id that the class doesn't list gives null, so only the class's own
            // required fields are checked.
            var subclass = subclassId is { Length: > 0 } ? filingClass.Subclasses?.FirstOrDefault(each => string.Equals(each.Id, subclassId, StringComparison.OrdinalIgnoreCase)) : null;
            var missing = new List<ProfileQuestion>();
            if (filingClass.SubclassRequired && string.IsNullOrEmpty(subclassId))
            {
                missing.Add(new ProfileQuestion("subclass", labels?.GetValueOrDefault("subclass") ?? "Subclass", new List<ProfileChoice>(filingClass.Subclasses?.Select(each => new ProfileChoice(each.Id, each.Description)) ?? Array.Empty<ProfileChoice>())));
            }

            // The class's and subclass's required fields together, each counted once whatever its
            // case.
            foreach (var required in filingClass.RequiredFields.Concat(subclass?.RequiredFields ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var field = required.ToLowerInvariant();
                // A field counts as answered if Create can't write it, if the profile already has
                // a value for it, or if it is custom1 or custom2, which are never asked.
                var answered = !WritableFields.Contains(field) || !string.IsNullOrWhiteSpace(fields.GetValueOrDefault(field)) || field is "custom1" or "custom2";
                if (!answered)
                {
                    missing.Add(new ProfileQuestion(field, labels?.GetValueOrDefault(field) ?? FieldWords(field), Array.Empty<ProfileChoice>()));
                }
            }

            return missing;
        }

        /// <summary>
        /// What the save will profile the document with: <c>name</c> from the document's
        /// description (or its file name) and <c>extension</c> always docx; for a new document
        /// also the fields the filing sets, then the firm's mapping, or the usual one, for the rest.
        /// </summary>
        private IReadOnlyDictionary<string, string> Profile(DmsFiling filing, string name, ImanageWorkspace? workspace, bool newVersion, string? user = null)
        {
            // The description wins over the file name; a name of 300 characters is cut to its
            // first 254.
            var assigned = filing.Profile.Description ?? name;
            var fields = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = assigned.Length > MaxName ? assigned.Substring(0, MaxName) : assigned,
                ["extension"] = "docx",
            };
            if (newVersion)
            {
                return fields;
            }

            foreach (var (key, value) in filing.ProfileFields ?? new Dictionary<string, string>())
            {
                // Only fields in WritableFields with a non-blank value are taken, trimmed; the
                // others are dropped.
                if (WritableFields.Contains(key) && string.IsNullOrWhiteSpace(value) == false)
                {
                    fields[key] = value.Trim();
                }
            }

            var own = cmi?.Invoke();
            // An empty or null mapping from cmi counts as none, and FirmProfiles.ImanageUsual is
            // used instead.
            var firmMap = own is { Count: > 0 } ? own : null;
            // "imanage.user" is read from user; other paths go to WorkspaceField. The matter is
            // passed only with the firm's own mapping, so with the usual mapping custom1 and
            // custom2 get no fallback from the matter.
            foreach (var (key, value) in ProfileValues.Of(firmMap ?? FirmProfiles.ImanageUsual, filing.Profile.Answers, path => path == "imanage.user" ? user : WorkspaceField(path, workspace, firmMap == null ? null : filing.Matter)))
            {
                // TryAdd keeps what the filing set itself, so mapped values fill only the fields
                // still empty.
                fields.TryAdd(key, value);
            }

            return fields;
        }

        /// <summary>
        /// A <c>workspace.*</c> expression's value from the workspace filed under: custom1 and
        /// custom2 fall back to the matter's client number and matter part, other fields are read
        /// from the workspace's custom fields by name. Empty when nothing says; <c>null</c> for any
        /// other expression.
        /// </summary>
        private static string? WorkspaceField(string path, ImanageWorkspace? workspace, MatterRecord? matter)
        {
            // Null marks the path as not a workspace expression; a workspace expression with no
            // value gives an empty string instead.
            if (!path.StartsWith("workspace.", StringComparison.Ordinal))
            {
                return null;
            }

            var field = path.Substring("workspace.".Length);
            // For "workspace.custom2" with no workspace value and client "100", matter "100-0042",
            // the result is "0042".
            return field switch
            {
                "custom1" => workspace?.Custom1 ?? matter?.ClientNumber,
                "custom2" => workspace?.Custom2 ?? (matter == null ? null : MatterPart(matter)),
                _ => workspace?.Custom?.GetValueOrDefault(field) is { } value ? SourceValue.Text(value) : string.Empty,
            } ?? string.Empty;
        }

        private static string? DocumentIdOf(string locator)
        {
            var parsed = DmsLocation.Parse(locator);
            // Only an "imanage" locator that has a '!' and doesn't start with the workspace prefix
            // gives an id, such as "LIB!1234.5".
            return parsed is not null && parsed.TargetId == "imanage" && parsed.Locator.Contains('!', StringComparison.Ordinal) && parsed.Locator.StartsWith(WorkspacePrefix, StringComparison.Ordinal) == false ? parsed.Locator : null;
        }

        /// <summary>
        /// "LIB!1234.5" has its last '.' after the '!', so it is true; "LIB!1234" has no '.', so -1
        /// is compared and it is false.
        /// </summary>
        private static bool HasVersion(string id) => id.LastIndexOf('.') > id.IndexOf('!', StringComparison.Ordinal);

        private static int VersionOf(string id)
        {
            var dot = id.LastIndexOf('.');
            // "LIB!1234.5" gives 5; an id with no version after its '!', or one that can't be
            // parsed, gives 1.
            return dot > id.IndexOf('!', StringComparison.Ordinal) && int.TryParse(id.Substring(dot + 1), out var version) ? version : 1;
        }
    }
}
