/*
 * This part of the bindings answers requests from the template library window over the transport
 * and releases the resources it shares. Answer registers each named query: on every call it checks
 * the owner-tools and licence refusals, decodes the JSON payload with System.Text.Json, runs the
 * handler with the shared closing token, and turns the handler's answer back into a Newtonsoft
 * token. Every failure leaves as a Rejected error with a code and a message. Other helpers build a
 * short matter-search preview, decode uploaded base64, read migration answer files, record
 * tracking events and read the library listing. Dispose cancels the token that every handler
 * receives.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;
using Lornetec.WebFrame.Abstractions.Transport;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lornetec.HttpListener.Create.Transport;

public sealed partial class CreateLibraryBindings : IDisposable
{
    private async Task<object?> PreviewSearchAsync(FirmMatterSource? source, string term,
        CancellationToken cancellationToken)
    {
        // A missing source and a system with no connector get the same failure; the pattern binds
        // connector only when For returns something.
        if (source is null || _extensions.MatterConnectors.For(source.System) is not { } connector)
        {
            return ProblemFailureFor("No plugin reads matters from this system.");
        }

        // The upgraded source replaces the given one, so the map parsing, the search and the row
        // context below all use its Map and Key.
        source = MatterSourceList.Upgraded(source);
        var fields = MatterFieldMap.Parse(source.Map, source.Key);
        if (fields is null)
        {
            // The problems are found by checking the same map against an empty field list, and
            // they are joined with spaces.
            return ProblemFailureFor("Fix its fields first: " +
                          string.Join(" ", MatterFieldMap.Problems(source.Map, Array.Empty<MatterField>())));
        }

        // The term is checked after the map, so a broken map is reported first even when the term
        // is blank.
        if (string.IsNullOrWhiteSpace(term))
        {
            return ProblemFailureFor("Type part of a matter's number, name or client to look for it.");
        }

        MatterBrowse? browse;
        try
        {
            browse = await connector.BrowseAsync(source, fields, term, cancellationToken)
                                       .ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Log.Warn($"Searching the matter source '{source.Id}' ({source.System}) failed.", error);
            // Messages from these two exception types are shown as they are; any other error's
            // message gets a prefix. Cancellation is not caught, so it reaches the caller.
            return ProblemFailureFor(error is MatterSourceUnavailableException or ImanageRefusedException
                              ? error.Message
                              : $"It could not be searched: {error.Message}");
        }

        // A null browse, as opposed to one that found nothing, gets its own message about signing
        // in.
        if (browse is null)
        {
            return ProblemFailureFor("This system can't be searched live, or nobody is signed in to it on this " +
                          "computer. Sign in under Connections, then try again.");
        }

        // The rows are read with no firm connections.
        var context = MatterRowContext.For(source, Array.Empty<FirmConnection>());
        // Rows that don't become a MatterRecord are dropped, and matters are kept once per number,
        // ignoring case, so "M-1" and "m-1" count as one. total counts every kept match, but only
        // the first five are sent, and the note appears only when none were found.
        var found = browse.Found.Select(row => fields.ToMatter(row, context)).OfType<MatterRecord>()
                          .DistinctBy(matter => matter.Number, StringComparer.OrdinalIgnoreCase).ToList();
        return new
        {
            total = found.Count,
            matches = found.Take(5).Select(matter => new
            {
                matter.Number, description = matter.Description ?? string.Empty,
                client = matter.ClientName ?? string.Empty,
            }),
            note = found.Count > 0 ? null : $"No matter it reads matches “{term.Trim()}”.",
        };
    }

    /// <summary>
    /// A missing library throws an owner-tools refusal, which Answer turns into an error carrying
    /// the refusal's own code.
    /// </summary>
    private FirmSettingsTools Firm()
        => _firm ?? throw new OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds.LibraryRefused,
            "noLibrary", "No template library is set, so firm settings have nowhere to go.");

    /// <summary>
    /// Subscribed to the catalogue's Changed event, which Dispose unhooks; the event carries no
    /// payload.
    /// </summary>
    private void PushChanged()
        => _transport.PushEvent("library.changed", null);

    public void Dispose()
    {
        // A cancelled token marks an earlier Dispose, so a second call returns before touching
        // objects already disposed. The handler is unhooked first, then the token is cancelled so
        // running handlers see it, and only then are the token and uploads disposed.
        if (_closing.IsCancellationRequested)
        {
            return;
        }

        _catalogue.Changed -= PushChanged;
        _closing.Cancel();
        _draftUploads.Dispose();
        _closing.Dispose();
    }

    private static JToken AsToken(string json)
    {
        // With DateParseHandling.None, strings that look like dates stay strings instead of
        // turning into dates.
        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        return JToken.ReadFrom(reader);
    }

    // Decodes the request before handle runs, and says so as needed. Empty is
    // only good where the request is optional (a preview names no template) - where there
    // must be one, substituting an empty record would do something other than what was
    // asked, with nothing to say so. So it is refused instead, unless the request's type
    // says it takes none.
    private void Answer<TRequest>(string query, Func<TRequest, CancellationToken, Task<object?>> handle)
    {
        KeptAliveQuery.Register(_transport, query, async payload =>
        {
            try
            {
                // Both refusals are checked on every call and before the payload is decoded, so a
                // refused window gets the refusal even when its payload is bad.
                if (CreateAccess.OwnerToolsRefusal(_host, _catalogue) is { } refused)
                {
                    throw new Rejected(refused);
                }

                if (await CreateAccess.LicenceRefusalAsync(_host.Licence, _closing.Token)
                        .ConfigureAwait(false) is { } notLicensed)
                {
                    throw new Rejected(notLicensed);
                }

                // A missing payload or a JSON null gives the default. Otherwise the Newtonsoft
                // token is written out as compact text so that System.Text.Json can read it with
                // the shared options.
                var request = payload is { Type: not JTokenType.Null }
                    ? System.Text.Json.JsonSerializer.Deserialize<TRequest>(payload.ToString(Formatting.None),
                        CreateJson.Options)
                    : default(TRequest);
                if (request is null && typeof(TRequest) != typeof(object))
                {
                    throw new Rejected(new CreateError
                    {
                        Code = "requestInvalid", Message = "The app could not read that request: it was empty.",
                    });
                }

                // The answer is serialised with CreateJson.Options and read back as a token, so
                // its shape follows those options; a null answer is sent as null.
                var answer = await handle(request!, _closing.Token).ConfigureAwait(false);
                return answer is null
                    ? null
                    : AsToken(System.Text.Json.JsonSerializer.Serialize(answer, CreateJson.Options));
            }
            catch (System.Text.Json.JsonException error)
            {
                // System.Text.Json failures raised inside the try are reported as requestInvalid,
                // with the parser's message.
                throw new Rejected(new CreateError
                {
                    Code = "requestInvalid", Message = $"The app could not read that request: {error.Message}",
                });
            }
            catch (OwnerToolsRefusedException error)
            {
                // Owner-tools refusals, including the one from Firm, keep their own code and
                // message.
                throw new Rejected(new CreateError { Code = error.Code, Message = error.Message });
            }
            catch (Exception error) when (error is not Rejected and not OperationCanceledException)
            {
                // Rejected errors go out unchanged, and cancellation passes through. Anything else
                // is logged, passed to the host's error reporter if one is set, and sent as
                // appFault.
                Log.Warn("A template library window request failed", error);
                _host.ReportError?.Invoke(error);
                throw new Rejected(new CreateError { Code = "appFault", Message = error.Message });
            }
        });
    }

    private void OnGated(TemplateGateRun run)
    {
        // Only the timestamp, the counts and the override flag are recorded.
        Track("Template.Gated", ("at", run.At), ("checks", run.Result.Checks), ("failed", run.Result.Failed),
            ("fixtures", run.Result.Fixtures), ("edges", run.Result.Edges), ("replayed", run.Result.Replayed),
            ("overridden", run.Overridden));
    }

    // The fixture editor and the template's own checks.
    private void AnswerGate()
    {
        Answer<TemplateRef>("library.fixtures", async (request, cancellationToken) =>
            await _tools!.FixturesAsync(request.Id, cancellationToken).ConfigureAwait(false));

        Answer<FixtureChange>("library.saveFixture", async (request, cancellationToken) =>
        {
            // Saving and deleting call Authoring before the tools change anything; the fixture
            // read and the gate run do not.
            Authoring();
            return await _tools!.SaveFixtureAsync(request.Id, request.Fixture!, cancellationToken).ConfigureAwait(false);
        });

        Answer<FixtureRef>("library.deleteFixture", async (request, cancellationToken) =>
        {
            Authoring();
            return await _tools!.DeleteFixtureAsync(request.Id, request.Name, cancellationToken).ConfigureAwait(false);
        });

        Answer<TemplateRef>("library.gate", async (request, cancellationToken) =>
            await _tools!.GateAsync(request.Id, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// The wording follows the count: 1 gives "this template" and "it", and 3 gives "these 3
    /// templates" and "them".
    /// </summary>
    private static string EmailBody(int files) =>
        $"<p>Hello Lornetec,</p><p>Please migrate {(files == 1 ? "this template" : $"these {files} templates")} for us: " +
        $"Lornetec Create could not bring {(files == 1 ? "it" : "them")} in by itself. " +
        "What Create found in each file is in the zip, in What Create found.txt</p>";

    private static byte[]? Base64(string? text, string what)
    {
        // Null or empty text gives null rather than an empty array; text that isn't valid base64
        // is refused as invalidDocument, naming what.
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            throw new Rejected(new CreateError
            {
                Code = "invalidDocument", Message = $"{what} did not arrive whole: add it again.",
            });
        }
    }

    private static IReadOnlyList<MigrationProofAnswer> AnswersIn(byte[] file, string name)
    {
        using var stream = new MemoryStream(file, writable: false);
        // The content is checked so that an .xml file can go to the right reader. .anx is always
        // read as HotDocs, .xml as HotDocs only when it looks like a HotDocs answer set and as
        // Contract Express otherwise, and .json as Contract Express. The extension is compared
        // ignoring case.
        var anx = MigrationFormats.IsHotDocsAnswerSet(file);
        return Path.GetExtension(name)?.ToLowerInvariant() switch
        {
            ".anx" => HotDocsAnswers.Read(stream, new HotDocsGrammar().LabelOf),
            ".xml" when anx => HotDocsAnswers.Read(stream, new HotDocsGrammar().LabelOf),
            ".xml" or ".json" => ContractExpressAnswers.Read(stream, new ContractExpressGrammar().LabelOf),
            _ => throw new Rejected(new CreateError
            {
                Code = "invalidDocument",
                Message = "Create reads HotDocs answer files (.anx) and Contract Express answers (.xml or .json): " +
                          "choose one of those, or type the answers.",
            }),
        } is { Count: > 0 } answers
            ? answers
            : throw new Rejected(new CreateError
            {
                Code = "invalidDocument",
                Message = $"{name} holds no answers Create can read: check it's the answer file, or type the answers.",
            });
    }

    // Whatever a team chose about an importer, said once: which importer they use, whether what
    // Create found looked like a migration, and what they did about it. Never the template, the
    // fields or the answers.
    private MigrationAssessment TrackAssessed(MigrationAssessment assessed, bool chosen)
    {
        // An importer not in OwnImporters is sent as "other", and no importer as "none", so no
        // other importer name is recorded.
        Track("Migration.Assessed",
            ("status", assessed.Status),
            ("importer", assessed.Importer is null ? "none" :
                OwnImporters.Contains(assessed.Importer) ? assessed.Importer : "other"),
            ("macros", assessed.Macros),
            ("findings", assessed.Findings.Count), ("chosen", chosen));
        return assessed;
    }

    private async Task<MigrationAssessment> Kept(MigrationAssessment assessed, CancellationToken cancellationToken)
    {
        // The migration list is saved before the same assessment is handed back unchanged.
        await _tools!.KeepMigrationListAsync(_migration, cancellationToken).ConfigureAwait(false);
        return assessed;
    }

    public async Task<LibraryListing> ReadAsync(
        CancellationToken cancellationToken
    )
    {
        // This reselects the current library by key, falling back to the primary one if the key is
        // gone. It must run before _tools and _library are used below.
        Work(_catalogue.ByKey(_library.Key) ?? _catalogue.Primary);

        // An authoring refusal is passed in as a message, so the listing is still read.
        var listing = await _tools
            .LibraryAsync(
                cancellationToken,
                CreateAccess.AuthoringRefusal(_libraryHost)?.Message
            )
            .ConfigureAwait(false);

        int? sourceTemplates = _library.Entry.Location.SourceTemplates();

        // The library choices are only listed when the catalogue has several, and the source
        // folder only when the source template count is known.
        return listing with
        {
            Selected = _library.Key,
            Libraries = _catalogue.Several ? await ChoicesAsync(cancellationToken).ConfigureAwait(false)
                  : null,
            SourceTemplates = sourceTemplates,
            SourceFolder = sourceTemplates is null ? null : _library.Entry.Location.FolderOf(),
        };
    }
}
