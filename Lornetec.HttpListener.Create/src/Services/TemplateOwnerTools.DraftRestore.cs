using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Common;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services
{
    public sealed partial class TemplateOwnerTools
    {
        /// <summary>
        /// Turns a library submission back into a draft on this computer: its
        /// form and Word template are written to the draft folder under the
        /// submission's id, no longer marked published or due an update.
        /// Null when the library has nothing for it.
        /// </summary>
        public async Task<DraftSaved?> RestoreDraftAsync(LibraryTree tree, Submission submission, CancellationToken cancellationToken = default)
        {
            var loaded = await LibraryAsks<(Template, byte[])?>(() => TemplateSubmissions.FilesAsync(tree, submission, cancellationToken)).ConfigureAwait(false);
            // Null when the library has no files for this submission.
            if (loaded is not { } files)
                return null;

            var (form, wordTemplate) = files;
            var id = submission.TemplateId;
            // The folder must exist before either file is written into it.
            Directory.CreateDirectory(DraftFolder(id));
            AtomicFile.WriteAllBytes(DraftPath(id, DraftWordTemplate), wordTemplate);
            // The id is set to the submission's, so the form matches its folder. Published and
            // update marks are cleared so it reads as a draft.
            AtomicFile.WriteAllText(DraftPath(id, DraftForm), JsonSerializer.Serialize(form with { Id = id, MustUpdate = null, Published = null }, Form));
            // The form is read back from disk, so the saved draft reflects what was written.
            return SaveDraft(id, ReadDraftForm(id));
        }
    }
}
