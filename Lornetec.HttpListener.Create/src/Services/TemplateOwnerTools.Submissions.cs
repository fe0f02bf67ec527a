using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Common;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Services
{
    public sealed partial class TemplateOwnerTools
    {
        /// <summary>
        /// Adds the given starter templates to this computer as drafts and
        /// returns the ids of those added. A starter already drafted is left
        /// alone; one in any other state than new is refused.
        /// </summary>
        public async Task<IReadOnlyList<string>> AddSeedsAsync(
            IReadOnlyList<string> ids,
            CancellationToken cancellationToken,
            string by = null)
        {
            // The set of drafts is read once, before the loop. Drafts made during the loop are not
            // in it, which is harmless because Distinct keeps any id from being met twice.
            var drafts = DraftIds();
            var added = new List<string>();
            // Ids are compared case-sensitively, so "a" and "A" are looked up as two starters. If
            // a later id is refused, the earlier ones stay drafted, and possibly published,
            // although the list is never returned.
            foreach (var id in ids.Distinct(StringComparer.Ordinal))
            {
                var seed = Seeds.Find(id)
                    ?? throw new OwnerToolsRefusedException(
                        OwnerToolsRefusedException.Kinds.NotFound, "seedNotFound",
                        "This version of Lornetec Create has no starter template '" + id + "'.");

                // Every state except drafted and new is refused here, including a null state, so
                // the whole call stops at the first such starter.
                switch (StateOf(seed, drafts))
                {
                    case "drafted":
                        // Already where asking would leave it: left alone.
                        break;
                    case "new":
                        DraftFromSeed(seed);
                        added.Add(id);
                        // A one-seat licence publishes a signed-off starter
                        // the moment it is added: one seat means one
                        // approver, so there is nothing to gate. The notes
                        // on the starter carry over.
                        if (seed.SignOff.SignedOff && _settings != null
                            && CreateSettingKeys.IsOneSeat(_settings))
                        {
                            // Only a refused publish is absorbed. Any other exception from
                            // PublishAsync ends the call with the draft already written.
                            try
                            {
                                await PublishAsync(
                                    id, cancellationToken, notes: seed.Notes, by: by)
                                    .ConfigureAwait(false);
                            }
                            catch (OwnerToolsRefusedException)
                            {
                                // A refused publish leaves the draft in place,
                                // as `added` records.
                            }
                        }

                        break;
                    default:
                        throw new OwnerToolsRefusedException(
                            OwnerToolsRefusedException.Kinds.Conflict, "seedNotNew",
                            "Your library already has '" + seed.Name + "'.");
                }
            }

            return added;
        }

        /// <summary>
        /// Gets the newer version of a starter template as a draft.
        /// Refused unless the firm's copy of the starter is still as it was
        /// added.
        /// </summary>
        public DraftSaved UpdateFromSeed(string id)
        {
            var seed = SeedOf(id);
            var state = StateOf(seed, DraftIds());
            if (state != "update")
            {
                throw Refused(seed, state);
            }

            return DraftFromSeed(seed);
        }

        /// <summary>
        /// What a starter template's newer version changes: that version's
        /// form, the version the firm's copy was taken from, and the wording
        /// between them.
        /// </summary>
        public SubmissionChanges SeedChanges(string id)
        {
            var seed = SeedOf(id);
            // The version the firm's copy came from is read only when the library holds the
            // template and it tracks a starter. Otherwise it is null and the wording is compared
            // against nothing.
            var published = _templates.Find(id)?.Seed?.Version is { } publishedVersion
                ? Seeds.Version(id, publishedVersion)
                : null;
            // Unlike the published version, the starter's own version must be present in this
            // install.
            var form = Seeds.Version(id, seed.Version) ?? throw PackMissing(seed);
            var wordTemplate = File.ReadAllBytes(form.WordTemplatePath);
            return new SubmissionChanges
            {
                Form = form,
                Published = published,
                Wording = Wording(published, wordTemplate),
            };
        }

        /// <summary>
        /// Carries a starter template's newer version forward into the firm's
        /// edited copy. Refused unless the firm's copy has been changed since
        /// it was added.
        /// </summary>
        public DraftSaved CarryFromSeed(string id)
        {
            var seed = SeedOf(id);
            var state = StateOf(seed, DraftIds());
            if (state != "changed")
            {
                throw Refused(seed, state);
            }

            // A draft of the firm's copy, saved as tracking the newer
            // version: the firm's edits stay on the draft, now judged
            // against that version.
            var draft = StartDraft(id);
            // Only the version moves; the seed's id and the fingerprint taken when it was first
            // added carry over from the firm's copy. The saved draft then reads as "drafted" in
            // StateOf, since its seed version now equals the starter's.
            return SaveDraft(id, draft.Form with
            {
                Seed = draft.Form.Seed with { Version = seed.Version },
            });
        }

        private SeedEntry SeedOf(string id)
        {
            return Seeds.Find(id)
                ?? throw new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.NotFound, "seedNotFound",
                    "This version of Lornetec Create has no starter template '" + id + "'.");
        }

        /// <summary>
        /// Where a starter template stands for this firm: <c>drafted</c> while
        /// there is a draft of this version or a later one, <c>draftInWay</c>
        /// while some other draft holds its id, <c>new</c> before it is in the
        /// firm's library, nothing when the library lists it but cannot find
        /// it, <c>taken</c> while a template not taken from this starter has
        /// its id, <c>upToDate</c> once this version or a later one is there,
        /// <c>update</c> once a newer version is available and the firm's copy
        /// is still as it was added, or <c>changed</c> where the firm's copy
        /// has been edited since it was added (or its Word template is gone).
        /// </summary>
        private string StateOf(SeedEntry seed, IReadOnlySet<string> drafts)
        {
            // A draft is checked before the library. A draft that was not taken from this starter,
            // was taken from an older version of it, or has no readable form reads as draftInWay,
            // whatever the library holds.
            if (drafts.Contains(seed.Id))
            {
                return ReadDraftForm(seed.Id)?.Seed is { } taken
                    && taken.Id == seed.Id
                    && taken.Version >= seed.Version
                    ? "drafted" : "draftInWay";
            }

            // No versions at all means the starter was never added. Versions with no current
            // template gives null, which AddSeedsAsync refuses as already held and Refused reports
            // as having no newer version.
            var library = _templates.Versions(seed.Id);
            if (library.Count == 0)
            {
                return "new";
            }

            var held = _templates.Find(seed.Id);
            if (held is null)
            {
                return null;
            }

            var tracked = held.Seed;
            if (tracked is null || tracked.Id != seed.Id)
            {
                // A template the firm built itself with that id: the tool
                // starts nothing in its way.
                return "taken";
            }

            // A firm copy taken from a later version than this build ships also counts as up to
            // date. For example, tracked 3 against starter 2 gives upToDate.
            if (tracked.Version >= seed.Version)
            {
                return "upToDate";
            }

            var heldWord = held.WordTemplatePath;
            // A missing Word template cannot be fingerprinted. It counts as changed, so a plain
            // update is refused and only a carry-forward is offered.
            if (!File.Exists(heldWord))
            {
                return "changed";
            }

            // The firm's copy is still the starter's own when its fingerprint
            // matches the one taken when it was added.
            return SeedFingerprint.Of(held, File.ReadAllBytes(heldWord))
                == tracked.Fingerprint ? "update" : "changed";
        }

        private DraftSaved DraftFromSeed(SeedEntry seed)
        {
            var version = Seeds.Version(seed.Id, seed.Version) ?? throw PackMissing(seed);
            var wordTemplate = File.ReadAllBytes(version.WordTemplatePath);
            Directory.CreateDirectory(DraftFolder(seed.Id));
            AtomicFile.WriteAllBytes(DraftPath(seed.Id, DraftWordTemplate), wordTemplate);
            // The starter's form is stored with the library's latest version number (0 when the
            // library has none) and with no published stamp, update notice or seed link. The seed
            // link is added only after the first save.
            AtomicFile.WriteAllText(
                DraftPath(seed.Id, DraftForm),
                JsonSerializer.Serialize(
                    version with
                    {
                        Version = LatestVersion(seed.Id)?.Version ?? 0,
                        Published = null,
                        MustUpdate = null,
                        Seed = null,
                    },
                    Form));

            // Saved once first, so the fingerprint is taken of the form as a
            // save leaves it.
            var first = SaveDraft(seed.Id, ReadDraftForm(seed.Id));
            return SaveDraft(seed.Id, first.Form with
            {
                Seed = new TemplateSeed
                {
                    Id = seed.Id,
                    Version = seed.Version,
                    Fingerprint = SeedFingerprint.Of(first.Form, wordTemplate),
                },
            });
        }

        private static OwnerToolsRefusedException Refused(SeedEntry seed, string state)
        {
            // New, upToDate, taken and a null state all fall to the last case, "no newer version".
            return state switch
            {
                "draftInWay" => new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Conflict, "draftInWay",
                    "There is a draft of '" + seed.Name + "' on this computer. Publish or delete it first."),
                "drafted" => new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Conflict, "seedDrafted",
                    "'" + seed.Name + "' is already a draft on this computer: publish it from the library."),
                "changed" => new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Conflict, "seedAdjusted",
                    "Your firm has changed '" + seed.Name + "' since it was added, so it is not replaced. See what changed and carry it across."),
                "update" => new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Conflict, "seedUnchanged",
                    "Your copy of '" + seed.Name + "' is as it was added: add the update as a draft."),
                _ => new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Conflict, "seedNoUpdate",
                    "There is no newer version of '" + seed.Name + "' for your library."),
            };
        }

        private static OwnerToolsRefusedException PackMissing(SeedEntry seed)
        {
            return new OwnerToolsRefusedException(
                OwnerToolsRefusedException.Kinds.NotFound, "seedVersionMissing",
                $"This copy of Lornetec Create is missing version {seed.Version} of '{seed.Name}'. Reinstall it.");
        }

        // ------------------------------------------------------------------
        // Submitting it to the firm's library
        //
        // A publish or a retirement becomes a submission when the library has
        // four-eyes publishing on. The approver decides it against what is
        // current in the library, which is why a submission carries what this
        // computer believed was current. Publishing or retiring directly is
        // what four-eyes replaces.
        // ------------------------------------------------------------------

        private bool FourEyesOn => _settings is not null
            && FourEyes.On(_settings);

        private void RefuseUnderFourEyes()
        {
            if (FourEyesOn)
            {
                throw new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Conflict, "approvalRequired",
                    "Your firm has four-eyes publishing on: submit it for approval, and someone else approves it.");
            }
        }

        /// <summary>
        /// The person to record as having done or decided something — the
        /// signed-in account, else the directory's current user; nobody when
        /// neither has a login.
        /// </summary>
        private LibraryPerson Me()
        {
            // The login is trimmed. The person's id comes only from the signed-in app, so someone
            // found through the directory fallback has no id when there is no app.
            var login = _app?.SignedInAs ?? _systems.Directory.CurrentUser()?.Email;
            return string.IsNullOrWhiteSpace(login)
                ? null
                : new LibraryPerson(login.Trim(), _app?.SignedInId);
        }

        private LibraryPerson Named(string doing)
        {
            return Me() ?? throw new OwnerToolsRefusedException(
                OwnerToolsRefusedException.Kinds.Invalid, "signInToSubmit",
                "Sign in to Microsoft 365 to " + doing + ": a submission records who made it, so someone else can approve it.");
        }

        /// <summary>
        /// The person deciding on a submission: refused when this account may
        /// not approve, else the person recorded as anything else is.
        /// </summary>
        private LibraryPerson Approver()
        {
            // The access check runs before the sign-in check, so an account that may not approve
            // gets that refusal even when it is not signed in.
            var refusal = CreateAccess.ApproverRefusal(_app);
            if (refusal is not null)
            {
                throw new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Invalid, refusal.Code,
                    refusal.Message);
            }

            return Named("approve");
        }

        /// <summary>
        /// The library as a place, under four-eyes — refused outright when
        /// four-eyes is off, and without a library to go to.
        /// </summary>
        private ILibraryPublisher FourEyesPublisher()
        {
            // Four-eyes is checked before the library exists, so with four-eyes off the answer is
            // always fourEyesOff.
            if (!FourEyesOn)
            {
                throw new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Conflict, "fourEyesOff",
                    "Your firm does not have four-eyes publishing on: publish or retire it directly.");
            }

            return Publisher("This computer has no template library to submit to. Set one in the Lornetec Create settings.");
        }

        private static async Task<LibraryTree> TreeAsync(
            ILibraryPublisher publisher, CancellationToken cancellationToken)
        {
            // A library that answers with no tree is refused as unlisted rather than treated as
            // empty.
            return await LibraryAsks(() => publisher.TreeAsync(cancellationToken))
                .ConfigureAwait(false)
                ?? throw new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.LibraryRefused, "libraryUnlisted",
                    "This template library cannot list its submissions.");
        }

        /// <summary>
        /// What the library can refuse to do is an answer to give the owner, not
        /// a crash.
        /// </summary>
        private static async Task<T> LibraryAsks<T>(Func<Task<T>> ask)
        {
            try
            {
                return await ask().ConfigureAwait(false);
            }
            catch (Exception ex) when (
                ex is IOException
                    or UnauthorizedAccessException
                    or HttpRequestException
                    or LibraryWriteException
                    or InvalidDataException)
            {
                throw new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.LibraryRefused, "libraryRefused",
                    "The library did not answer: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the submissions in the library, each with whether what it was
        /// based on is still current. A library that cannot be read costs the
        /// list, not the page: the reason comes back with an empty list.
        /// </summary>
        private async Task<(IReadOnlyList<LibrarySubmission> List, string NotRead)> SubmissionsAsync(
            CancellationToken cancellationToken)
        {
            // With four-eyes off or no usable publisher, the list is empty and no reason is given,
            // so the page shows nothing rather than an error.
            if (!FourEyesOn || _systems.Publisher is not { IsAvailable: true } publisher)
            {
                return ([], null);
            }

            try
            {
                using var tree = await publisher.TreeAsync(cancellationToken).ConfigureAwait(false);
                // A library with no tree also gives an empty list without a reason. TreeAsync, by
                // contrast, refuses in this case.
                if (tree is null)
                {
                    return ([], null);
                }

                var me = Me();
                // The directory is read once for the whole list, not once per submission.
                var named = Namer();
                var listed = new List<LibrarySubmission>();
                var pending = await TemplateSubmissions.ListAsync(tree, cancellationToken)
                    .ConfigureAwait(false);
                foreach (var submission in pending)
                {
                    // Whether the thing has moved since whoever it came from
                    // made it: answering it now would supersede another owner's
                    // work rather than put it right.
                    var stale = submission.IsPending
                        && !TemplateSubmissions.SameCurrent(
                            submission.Record.BasedOn,
                            await TemplateSubmissions.CurrentAsync(
                                tree, submission.TemplateId, cancellationToken)
                                .ConfigureAwait(false));

                    listed.Add(View(submission, me, stale, named));
                }

                return (listed, null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return ([], "The submissions waiting for approval could not be read from the library: " + ex.Message);
            }
        }

        private static LibrarySubmission View(
            Submission submission, LibraryPerson me, bool stale, Func<string, string> named)
        {
            return new LibrarySubmission
            {
                Id = submission.Id,
                TemplateId = submission.TemplateId,
                Name = submission.Record.Name,
                Kind = submission.Record.Kind,
                Action = submission.Record.Action,
                Version = submission.Record.Version,
                BasedOn = submission.Record.BasedOn?.Version,
                SupersededBy = submission.Record.SupersededBy,
                MustUpdate = submission.Record.MustUpdate,
                Submitted = Step(submission.Record.Submitted, named),
                State = submission.State,
                Decided = submission.Decision is { } decision ? Step(decision.Decided, named) : null,
                Yours = me is not null
                    && FourEyes.Same(submission.Record.Submitted.Person, me),
                Stale = stale,
            };
        }

        /// <summary>
        /// A step reads with the person's name as the directory has it today,
        /// where it can say, else with the login it was recorded with.
        /// </summary>
        private static LibrarySubmissionStep Step(SubmissionStep step, Func<string, string> named)
        {
            return new LibrarySubmissionStep
            {
                At = step.At,
                By = named(step.By) ?? step.By,
                Note = step.Note,
            };
        }

        /// <summary>
        /// Who a login is today, by this firm's directory: a login it does not
        /// know reads as it was recorded.
        /// </summary>
        private Func<string, string> Namer()
        {
            IReadOnlyList<PersonRecord> people;
            try
            {
                people = _systems.Directory.People();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A directory that cannot be read leaves every login as it
                // was recorded.
                return by => by;
            }

            // The first person listed with a login wins.
            var byLogin = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var person in people)
            {
                foreach (var login in person.Logins
                    .Append(person.Email)
                    .Where(login => !string.IsNullOrWhiteSpace(login)))
                {
                    byLogin.TryAdd(login.Trim(), person.Name);
                }
            }

            // A null login stays null. Step then falls back to the recorded value, which is also
            // null.
            return by => by is not null && byLogin.TryGetValue(by.Trim(), out var name)
                ? name
                : by;
        }

        /// <summary>
        /// A published stamp with its people named as the directory has them
        /// today.
        /// </summary>
        private static TemplatePublished Shown(
            TemplatePublished published, Func<string, string> named)
        {
            // Each person is looked up by login. A login the directory does not know is shown as
            // recorded.
            return published is null
                ? null
                : new TemplatePublished
                {
                    At = published.At,
                    By = named(published.By),
                    Notes = published.Notes,
                    ApprovedBy = named(published.ApprovedBy),
                    ApprovedAt = published.ApprovedAt,
                    Gate = published.Gate,
                };
        }

        /// <summary>
        /// Submits the template being drafted for publication, for the library's
        /// owners to approve. The draft is checked here first, so one that
        /// cannot publish is never submitted.
        /// </summary>
        public async Task<SubmissionResult> SubmitPublishAsync(
            string id, CancellationToken cancellationToken,
            string mustUpdate = null, string notes = null, string gateReason = null)
        {
            var publisher = FourEyesPublisher();
            var me = Named("submit");
            // Four-eyes and sign-in are both checked before the draft is touched, so a call
            // refused here reads nothing from disk.
            var next = await GatedAsync(
                    id, NextFromDraft(id, mustUpdate, notes, me.Name), gateReason,
                    "submit", cancellationToken)
                .ConfigureAwait(false);

            var wordTemplate = await File.ReadAllBytesAsync(
                    DraftPath(id, DraftWordTemplate), cancellationToken)
                .ConfigureAwait(false);

            Template version;
            try
            {
                // The draft is checked here before anything goes to the library. A check failure
                // is returned as unprocessable and nothing is submitted.
                version = TemplatePublishing.Checked(next, wordTemplate);
            }
            catch (PublishRefusedException failure)
            {
                throw new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Unprocessable, "publishRefused",
                    failure.Message);
            }

            // Taken while the draft folder still exists, since that folder is deleted once the
            // submission is in.
            var (hash, pageOne) = ReadyPageOne(id);

            var submissionId = await SubmitAsync(publisher, id, version.Name, basedOn => new SubmissionRecord
            {
                Action = "publish",
                Name = version.Name,
                Kind = version.Kind,
                Version = version.Version,
                BasedOn = basedOn,
                MustUpdate = version.MustUpdate?.Reason,
                Submitted = new SubmissionStep(version.Published.At, me.Name, me.Id, version.Published.Notes),
            }, version, wordTemplate, pageOne, cancellationToken).ConfigureAwait(false);

            // The local draft is removed only after the library has accepted the submission. A
            // refusal anywhere above leaves the draft as it was.
            Directory.Delete(DraftFolder(id), recursive: true);
            PageOne.Forget(DraftFolder(id));
            UnshareDraft(id);
            // Without a first page ready, it is drawn once the submission is in.
            if (pageOne is null)
            {
                // The first page is drawn after submitting because it needs the submission id. The
                // hash is the one taken before the draft folder was deleted.
                DrawSubmittedLater(publisher, version, wordTemplate, submissionId, hash);
            }

            Logged("submitted", version.Kind, id, version.Version, "publish");
            return new SubmissionResult
            {
                Id = submissionId,
                TemplateId = id,
                Action = "publish",
                Kind = version.Kind,
                Version = version.Version,
            };
        }

        /// <summary>
        /// Submits the retirement of the firm's version of <paramref name="id" />
        /// for the library's owners to approve.
        /// </summary>
        public async Task<SubmissionResult> SubmitRetireAsync(
            string id, CancellationToken cancellationToken,
            string supersededBy = null, string notes = null)
        {
            var publisher = FourEyesPublisher();
            var me = Named("submit");
            // Retirable may change supersededBy through the ref before it is recorded.
            var current = Retirable(id, ref supersededBy);

            var submissionId = await SubmitAsync(publisher, id, current.Name, basedOn => new SubmissionRecord
            {
                Action = "retire",
                Name = current.Name,
                Kind = current.Kind,
                BasedOn = basedOn,
                SupersededBy = supersededBy,
                Submitted = new SubmissionStep(
                    _clock.GetLocalNow(), me.Name, me.Id,
                    string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()),
            }, null, null, null, cancellationToken).ConfigureAwait(false);

            Logged("submitted", current.Kind, id, current.Version, "retire");
            return new SubmissionResult
            {
                Id = submissionId,
                TemplateId = id,
                Action = "retire",
                Kind = current.Kind,
            };
        }

        /// <summary>
        /// Puts a submission in the library, carrying what the library believes
        /// is current — and refusing when it already knows the answer is no.
        /// </summary>
        private static async Task<string> SubmitAsync(
            ILibraryPublisher publisher, string id, string name,
            Func<TemplateCurrent, SubmissionRecord> record,
            Template version, byte[] wordTemplate, TemplateThumbnail thumbnail,
            CancellationToken cancellationToken)
        {
            TemplateCurrent current;
            using (var tree = await TreeAsync(publisher, cancellationToken).ConfigureAwait(false))
            {
                // One submission of a template waits at a time.
                var folders = await LibraryAsks(() => tree.ListAsync(id + "/" + TemplateSubmissions.Folder, cancellationToken))
                    .ConfigureAwait(false) ?? [];
                foreach (var folder in folders)
                {
                    var pending = await LibraryAsks(
                            () => TemplateSubmissions.ReadAsync(tree, id, folder.Name, cancellationToken))
                        .ConfigureAwait(false);
                    if (pending is { IsPending: true })
                    {
                        throw new OwnerToolsRefusedException(
                            OwnerToolsRefusedException.Kinds.Conflict, "submissionPending",
                            $"'{name}' is already waiting for approval, submitted by {pending.Record.Submitted.By}. Withdraw it, or wait for the decision, before submitting again.");
                    }
                }

                // Read from the same tree as the pending check, and passed to the record only
                // after every check has passed. This is the "based on" the approver compares
                // against what is current.
                current = await LibraryAsks(
                        () => TemplateSubmissions.CurrentAsync(tree, id, cancellationToken))
                    .ConfigureAwait(false);

                if (version is not null)
                {
                    var requests = await LibraryAsks(
                            () => tree.ListAsync(id + "/versions/" + version.Version, cancellationToken))
                        .ConfigureAwait(false);
                    if (requests is not null)
                    {
                        throw new OwnerToolsRefusedException(
                            OwnerToolsRefusedException.Kinds.Unprocessable, "publishRefused",
                            $"Version {version.Version} of '{id}' is already in the library: another owner has published since this computer last synced. Sync, check their version, and submit again.");
                    }
                }
                else if (current is null || current.Status != "active")
                {
                    throw new OwnerToolsRefusedException(
                        OwnerToolsRefusedException.Kinds.Conflict, "templateNotFound",
                        "'" + name + "' is not in use in the library, so there is nothing to retire. Sync to see where it stands.");
                }
            }

            // The tree is disposed before this call, so the submission goes through the publisher
            // alone.
            return await LibraryAsks(() => TemplateSubmissions.SubmitAsync(
                    publisher, id, record(current), version, wordTemplate,
                    cancellationToken, thumbnail))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Rejects a waiting submission, with the reason it goes back —
        /// which the owner reads to put it right.
        /// </summary>
        public async Task<SubmissionResult> RejectAsync(
            string templateId, string submissionId, string reason,
            CancellationToken cancellationToken)
        {
            var publisher = FourEyesPublisher();
            var me = Approver();
            // A blank reason is refused before the library is read, after the four-eyes and
            // approver checks.
            if (string.IsNullOrWhiteSpace(reason))
            {
                throw new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Invalid, "reasonRequired",
                    "Say why it is rejected: the owner reads it to put it right.");
            }

            using var tree = await TreeAsync(publisher, cancellationToken).ConfigureAwait(false);
            var submission = await PendingAsync(
                    tree, templateId, submissionId, cancellationToken)
                .ConfigureAwait(false);

            // An approver cannot reject their own submission. Withdrawing is the path for that.
            if (FourEyes.Same(submission.Record.Submitted.Person, me))
            {
                throw new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Conflict, "ownSubmission",
                    "This is your own submission: withdraw it rather than reject it.");
            }

            await DecideAsync(publisher, submission,
                Decision("rejected", me, reason.Trim()),
                cancellationToken).ConfigureAwait(false);

            Logged("rejected", submission.Record.Kind, templateId,
                submission.Record.Version ?? submission.Record.BasedOn?.Version,
                submission.Record.Action);
            return new SubmissionResult
            {
                Id = submissionId,
                TemplateId = templateId,
                Action = submission.Record.Action,
                Kind = submission.Record.Kind,
                Version = submission.Record.Version,
            };
        }

        /// <summary>
        /// Withdraws the owner's own waiting submission. A withdrawn publish is
        /// restored as the owner's draft when this computer has none.
        /// </summary>
        public async Task<SubmissionResult> WithdrawAsync(
            string templateId, string submissionId, CancellationToken cancellationToken)
        {
            var publisher = FourEyesPublisher();
            var me = Named("withdraw");

            using var tree = await TreeAsync(publisher, cancellationToken).ConfigureAwait(false);
            var submission = await PendingAsync(
                    tree, templateId, submissionId, cancellationToken)
                .ConfigureAwait(false);

            // Only the submitter may withdraw. Everyone else, approvers included, is pointed to
            // rejection.
            if (!FourEyes.Same(submission.Record.Submitted.Person, me))
            {
                throw new OwnerToolsRefusedException(
                    OwnerToolsRefusedException.Kinds.Conflict, "notYours",
                    "Only " + submission.Record.Submitted.By + ", who submitted it, can withdraw it. An approver can reject it.");
            }

            await DecideAsync(publisher, submission,
                Decision("withdrawn", me, null),
                cancellationToken).ConfigureAwait(false);

            // The && chain restores a draft only for a publish, and only when this computer has no
            // draft of its own, so a local draft is never overwritten. The withdrawal is already
            // recorded, so a failed restore still leaves the submission withdrawn.
            var draftRestored = submission.Record.Action == "publish"
                && ReadDraftForm(templateId) is null
                && await RestoreDraftAsync(tree, submission, cancellationToken)
                    .ConfigureAwait(false) is not null;

            return new SubmissionResult
            {
                Id = submissionId,
                TemplateId = templateId,
                Action = submission.Record.Action,
                Kind = submission.Record.Kind,
                Version = submission.Record.Version,
                DraftRestored = draftRestored,
            };
        }
    }
}
