/*
 * Handlers for firm-library requests, each taking a typed request and a cancellation token and
 * returning a Task<object>, mostly by delegating to the owning bindings' catalogue, tools, systems
 * and host. A few add checks before delegating. Selection rejects unknown keys, publishing,
 * retiring and identity setup call Owner.Authoring first, and opening in Word needs the host app.
 * Successful tests, publishes and retirements are recorded through Owner.Track. Synchronous
 * results are wrapped with Task.FromResult so every handler keeps the same asynchronous signature.
 */
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Transport;

public sealed partial class CreateLibraryBindings : IDisposable
{
    private sealed partial class FirmOperations
    {
        /// <summary>
        /// The request is ignored, and the reply is the owner's current library state, the same
        /// shape SelectLibrary returns after switching.
        /// </summary>
        internal async Task<object> ReadLibrary( object request, CancellationToken cancellationToken )
            => await Owner.ReadAsync( cancellationToken ).ConfigureAwait( false );

        internal async Task<object> SelectLibrary( LibrarySelectRequest request, CancellationToken cancellationToken )
        {
            // An unknown key is turned into a Rejected carrying a "libraryNotFound" CreateError,
            // so callers get a structured error rather than a null member.
            var member = Owner._catalogue.ByKey( request.Key )
                         ?? throw new Rejected(
                             new CreateError
                             {
                                 Code = "libraryNotFound",
                                 Message = $"Your firm has no template library '{request.Key}' on this computer.",
                             }
                         );

            // Work runs before ReadAsync so the state read back already reflects the newly chosen
            // library; reversed, the reply would describe the previous one.
            Owner.Work( member );
            return await Owner.ReadAsync( cancellationToken ).ConfigureAwait( false );
        }

        internal async Task<object> SetUpIdentity( IdentityRequest request, CancellationToken cancellationToken )
        {
            // Authoring runs first, so the identity tool is only reached once that call has
            // returned.
            Owner.Authoring();

            return await Owner._tools.SetUpIdentityAsync( request.Name, cancellationToken ).ConfigureAwait( false );
        }

        internal Task<object> TestTemplate( TestRequest request, CancellationToken cancellationToken )
        {
            // A null answer set becomes an empty collection, so Test always receives a value; the
            // tracked event carries only the slot count, never the answers.
            var test = Owner._tools.Test( request.Id, request.Answers ?? [] );
            Owner.Track( "Template.Tested", ("slots", test.Slots.Count) );
            return Task.FromResult<object>( test );
        }

        internal Task<object> TestTemplateAndOpen( TestRequest request, CancellationToken cancellationToken )
        {
            // The app is checked before testing, so without it nothing is tested or tracked, and
            // the caller gets a Conflict refusal with code "appUnavailable".
            var app = Owner._host.App
                      ?? throw new OwnerToolsRefusedException(
                          OwnerToolsRefusedException.Kinds.Conflict,
                          "appUnavailable",
                          "This runs without the Lornetec Create app, so it cannot open Word."
                      );

            var test = Owner._tools.Test( request.Id, request.Answers ?? [] );
            Owner.Track( "Template.Tested", ("slots", test.Slots.Count) );
            // The test's DocxBase64 goes to TestCopy, whose result is opened in Word; the caller
            // still receives the test result itself.
            app.OpenInWord( Owner._tools.TestCopy( request.Id, test.DocxBase64 ) );
            return Task.FromResult<object>( test );
        }

        internal async Task<object> TestLayout( TestRequest request, CancellationToken cancellationToken )
            => await Owner._tools.TestLayoutAsync( request.Id, request.Answers ?? [], cancellationToken ).ConfigureAwait( false );

        internal Task<object> LoadMatterAnswers( MatterAnswersRequest request, CancellationToken cancellationToken )
            => Task.FromResult<object>( Owner._tools.MatterAnswers( request.Id, request.MatterId ) );

        internal Task<object> SearchMatters( MatterSearchRequest request, CancellationToken cancellationToken )
        {
            // A null query is treated as empty and surrounding whitespace is trimmed before
            // ranking.
            var matters = Owner._systems.Matters.Ranked( ( request.Query ?? "" ).Trim(), new HashSet<string>( StringComparer.Ordinal ) );

            // Only the first MattersListed matches are returned, and more counts the rest, clamped
            // at zero; for example, with a limit of 10, 13 matches give 10 listed and more of 3,
            // while 4 matches give more of 0 rather than -6.
            return Task.FromResult<object>(
                new
                {
                    matches = matters.Take( MattersListed ).Select( Choice ),
                    more = Math.Max( 0, matters.Count - MattersListed ),
                }
            );
        }

        internal async Task<object> BrowseLiveMatters( MatterSearchRequest request, CancellationToken cancellationToken )
        {
            var link = Owner._systems.LiveMatters;
            // Without a live-matters link the reply keeps the same shape, with empty lists and a
            // null problem, so the client needs no separate case.
            if ( link == null )
                return (object) new
                {
                    found = Array.Empty<object>(),
                    recent = Array.Empty<object>(),
                    mine = Array.Empty<object>(),
                    problem = (string) null,
                };

            // The query is passed unchanged here, not trimmed or defaulted as in SearchMatters.
            var browsing = await link.BrowseAsync( request.Query, cancellationToken ).ConfigureAwait( false );
            return new
            {
                found = browsing.Found.Select( Choice ),
                recent = browsing.Recent.Select( Choice ),
                mine = browsing.Mine.Select( Choice ),
                problem = browsing.Problem,
            };
        }

        /// <summary>
        /// The comparison with true yields false both when there is no live link and when Remember
        /// does not return true.
        /// </summary>
        internal Task<object> RememberMatter( MatterRememberRequest request, CancellationToken cancellationToken )
            => Task.FromResult<object>( Owner._systems.LiveMatters?.Remember( request.Id ) == true );

        internal async Task<object> PublishTemplate( PublishRequest request, CancellationToken cancellationToken )
        {
            Owner.Authoring();

            // The signed-in app user is preferred, falling back to the directory user's email; an
            // empty result is passed on as null.
            var by = host.App?.SignedInAs ?? systems.Directory.CurrentUser()?.Email;

            var result = await Owner._tools
                                    .PublishAsync(
                                        request.Id,
                                        cancellationToken,
                                        mustUpdate: request.MustUpdate,
                                        notes: request.Notes,
                                        by: string.IsNullOrEmpty( by ) ? null : by,
                                        gated: request.GateReason
                                    )
                                    .ConfigureAwait( false );

            // The kind is looked up by id and the newly published version; a missing template and
            // a non-clause both give "template".
            var kind = Owner.Templates.Find( request.Id, result.Version )?.IsClause == true
                ? "clause" : "template";

            // MustUpdate and notes are recorded only as presence flags, not their values, and
            // approved is always false on this path.
            Owner.Track(
                "Template.Published",
                ("kind", kind),
                ("version", result.Version),
                ("mustUpdate", request.MustUpdate != null),
                ("notes", !string.IsNullOrWhiteSpace( request.Notes )),
                ("approved", false)
            );

            return result;
        }

        internal async Task<object> RetireTemplate( RetireRequest request, CancellationToken cancellationToken )
        {
            Owner.Authoring();

            // The event records only whether a successor was given; null is returned because
            // retiring has no payload.
            await Owner._tools.RetireAsync( request.Id, cancellationToken, request.SupersededBy ).ConfigureAwait( false );
            Owner.Track( "Template.Retired", ("superseded", request.SupersededBy != null), ("approved", false) );
            return null;
        }

        internal async Task<object> LoadChanges( SubmissionRef request, CancellationToken cancellationToken )
            => await Owner._tools.ChangesAsync( request.TemplateId, request.SubmissionId, cancellationToken ).ConfigureAwait( false );

        internal async Task<object> LoadSubmissionThumbnail( SubmissionThumbnailRef request, CancellationToken cancellationToken )
        {
            var png = await Owner._tools.SubmissionThumbnailAsync( request.TemplateId, request.SubmissionId, request.Small, cancellationToken ).ConfigureAwait( false );

            // PNG bytes are Base64-encoded into a ThumbnailFile; missing bytes give a null reply
            // instead of an empty file.
            return png != null ? (object)new ThumbnailFile( Convert.ToBase64String( png ) ) : null;
        }

        internal async Task<object> EditAgain( SubmissionRef request, CancellationToken cancellationToken )
            => await Owner._tools.EditAgainAsync( request.TemplateId, request.SubmissionId, cancellationToken ).ConfigureAwait( false );

        /// <summary>
        /// The request is ignored and overviews are rebuilt from Owner.Templates on every call.
        /// </summary>
        internal Task<object> LoadClauseOverviews( object request, CancellationToken cancellationToken )
            => Task.FromResult<object>( ClauseOverviews.Of( Owner.Templates ) );

        internal Task<object> LoadFirmCatalogue( object request, CancellationToken cancellationToken )
            => Task.FromResult<object>( Owner.FirmCatalogue() );

        internal async Task<object> PreviewDocId( DocIdPreviewRequest request, CancellationToken cancellationToken )
            => await Owner._tools.DocIdPreviewAsync( request.Format, request.Placement, request.Style, request.TemplateId, cancellationToken ).ConfigureAwait( false );

        internal async Task<object> ClauseInTemplate( ClauseInTemplateRequest request, CancellationToken cancellationToken )
            => await Owner._tools.ClauseInTemplateAsync( request.ClauseId, request.HostId, cancellationToken ).ConfigureAwait( false );

        internal async Task<object> PreviewHouseStyle( HouseStylePreviewRequest request, CancellationToken cancellationToken )
            => await Owner._tools.HouseStylePreviewAsync( request.Culture, request.Placeholders, request.GuidanceStyles, request.TemplateId, cancellationToken ).ConfigureAwait( false );

        /// <summary>
        /// The null-conditional access makes the reply null when no app is present.
        /// </summary>
        internal Task<object> LoadFirmOrganisation( object request, CancellationToken cancellationToken )
            => Task.FromResult<object>( host.App?.MyOrganisation );
    }
}
