using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lornetec.HttpListener.Create.Services
{
    public sealed partial class TemplateOwnerTools
    {
        /// <summary>
        /// Records a change to one file's migration progress: its state, why
        /// it is skipped, its checklist, what was answered and who it is
        /// assigned to. A file with no record yet gets a new one, skipped
        /// until the change says otherwise.
        /// </summary>
        public async Task<MigrationRecordView> RecordMigrationAsync(MigrationWorkspace workspace, MigrationRecordChange change, CancellationToken cancellationToken = default)
        {
            // The id is checked before the library is read, so a bad id is refused without any
            // lookup.
            RequireTemplateId(change.TemplateId);

            var publisher = Publisher("This computer has no template library to record progress in. Set one in the Lornetec Create settings.");
            var (stored, problem) = await MigrationRecordsAsync(cancellationToken).ConfigureAwait(false);
            if (problem is not null)
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.LibraryRefused, "libraryUnlisted", problem);

            // Set before any refusal below, so the workspace holds the stored records even when
            // this change is refused.
            workspace.Records = stored;
            var now = new MigrationStep(_clock.GetLocalNow(), Who());

            MigrationRecord? record;
            // An existing record keeps its file when the change names none. Only a named file that
            // differs from the recorded one is refused.
            if (stored.TryGetValue(change.TemplateId, out var existing))
            {
                // An id already recorded for one file may not be taken by
                // another file in the workspace.
                if (change.Source is { } source && workspace.Find(source) is { } value && existing.Source.Key != value.Key)
                    throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "idTaken", $"'{change.TemplateId}' is recorded for another file, {existing.Source.Name}. Choose another id.");
                record = existing;
            }
            else
            {
                // A new record needs its file in the workspace and an id
                // that nothing else already has.
                if (change.Source is null || workspace.Find(change.Source) is null)
                    throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.NotFound, "migrationSourceGone", "The workspace no longer has this file: add it again.");
                if (TakenIds().Contains(change.TemplateId))
                    throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Conflict, "idTaken",
                        $"The library or a draft on this computer already has '{change.TemplateId}'. Ids are never reused: choose another.");
                // A new record starts skipped, so a first change with neither a state nor a reason
                // is refused by the skip-reason rule below.
                record = NewRecord(workspace.Find(change.Source)!, now) with { State = "skipped" };
            }

            // A null state keeps the record's state.
            var state = change.State ?? record.State;
            if (state is not ("draft" or "skipped" or "signedOff"))
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "migrationStateInvalid", $"A file's migration is a draft, skipped or signed off, not '{state}'.");
            // The reason may come from this change or be kept from the record. Whitespace counts
            // as missing.
            if (state == "skipped" && string.IsNullOrWhiteSpace(change.Reason ?? record.Reason))
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "migrationReasonMissing", "Say why it is skipped, so the next owner knows.");

            // An unknown check is refused rather than ignored: a typo must
            // not pass as done.
            var checks = new Dictionary<string, bool>(record.Checks, StringComparer.Ordinal);
            // Null checks leave the checklist as it is. Checks not named here keep their stored
            // values.
            foreach (var (check, done) in change.Checks ?? new Dictionary<string, bool>())
            {
                if (!MigrationRecord.CheckIds.Contains(check))
                    throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.Invalid, "migrationCheckUnknown", $"The checklist has no '{check}'.");
                checks[check] = done;
            }
            // Signing off always ticks the last check in the list, even if this change sets it to
            // false.
            if (state == "signedOff")
                checks[MigrationRecord.CheckIds[^1]] = true;

            // Leaving skipped clears the reason. A null answered list keeps the old one; any other
            // list replaces it, duplicates dropped. A null assignee keeps the old one; a blank one
            // clears it, so "  " gives null.
            var saved = record with
            {
                State = state,
                Reason = state == "skipped" ? (change.Reason ?? record.Reason).Trim() : null,
                Checks = checks,
                Answered = change.Answered is { } answered
                    ? [.. answered.Distinct(StringComparer.Ordinal)]
                    : record.Answered,
                AssignedTo = change.AssignedTo is { } assigned ? assigned.Trim() is { Length: > 0 } shortened ? shortened : null : record.AssignedTo,
                // Moves only when this change ticks one of the checks that
                // say how the file was checked.
                Checked = change.Checks?.Any(check => check.Value && MigrationRecord.HowChecked.Contains(check.Key)) == true ? now : record.Checked,
                Recorded = now,
            };

            // A non-null result is the library's reason for refusing the save.
            var reason = await SaveRecordAsync(workspace, change.TemplateId, saved, cancellationToken, publisher).ConfigureAwait(false);
            if (reason is not null)
                throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.LibraryRefused, "libraryRefused", reason);

            // The view is built from the saved record, not read back from the library.
            return MigrationProgress.View(change.TemplateId, saved, _templates.Find(change.TemplateId));
        }
    }
}
