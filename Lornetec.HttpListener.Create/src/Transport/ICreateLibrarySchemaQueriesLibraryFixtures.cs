/*
 * Declares the request/response contracts for a group of library queries. Each interface pairs a
 * "request" payload with the "response" it gets back, so the types of those two properties fix the
 * query's shape. Every property has a JsonProperty attribute that pins its lowercase wire name and
 * sets NullValueHandling.Ignore. A null payload is therefore left out when written, and a JSON
 * null is skipped when read, which leaves the property as it was. Several queries share a request
 * type such as ITemplateRef or ITestRequest and differ only in their response, and a few use
 * object where the payload has no fixed shape.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

/// <summary>
/// The response is a list, so a reply carries zero or more ITemplateFixture entries. An empty list
/// is still written as [], because only null is left out.
/// </summary>
public interface ICreateLibrarySchemaQueriesLibrarySaveFixture
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    IFixtureChange Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    List<ITemplateFixture> Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibrarySeedChanges
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ITemplateRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ISubmissionChanges Response { get; set; }
}

/// <summary>
/// The request is typed object, so this query has no fixed argument shape. A caller with nothing to
/// send can leave it null, and the "request" key is then omitted.
/// </summary>
public interface ICreateLibrarySchemaQueriesLibrarySeeds
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    object Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ISeedListing Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibrarySelect
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ILibrarySelect Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ILibrary Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibrarySetUpIdentity
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    IIdentityRequest Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    IIdentitySetUp Response { get; set; }
}

/// <summary>
/// The reply is a plain string-to-string map built from a JSON object, so each key maps to exactly
/// one string value.
/// </summary>
public interface ICreateLibrarySchemaQueriesLibrarySlotContexts
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ITemplateRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    Dictionary<string, string> Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibraryStartDraft
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ITemplateRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    IDraftSaved Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibrarySubmissionChanges
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ISubmissionRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ISubmissionChanges Response { get; set; }
}

/// <summary>
/// This query and the library Thumbnail query type their response as object, so the reply's shape
/// is not fixed here. For a JSON object, Newtonsoft produces a JObject rather than a typed
/// instance.
/// </summary>
public interface ICreateLibrarySchemaQueriesLibrarySubmissionThumbnail
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ISubmissionThumbnailRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    object Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibrarySubmit
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ISubmitRequest Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ISubmissionResult Response { get; set; }
}

/// <summary>
/// Test and TestLayout take the same ITestRequest and differ only in the reply: one gives an
/// ITestResult and the other an IDraftLayout.
/// </summary>
public interface ICreateLibrarySchemaQueriesLibraryTest
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ITestRequest Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ITestResult Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibraryTestLayout
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ITestRequest Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    IDraftLayout Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibraryThumbnail
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    IThumbnailRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    object Response { get; set; }
}

/// <summary>
/// UndoPageEdit, UnmarkPart and UnmarkPlace each take their own request type but all answer with
/// IPrepareResult, so code that handles that result can serve all three.
/// </summary>
public interface ICreateLibrarySchemaQueriesLibraryUndoPageEdit
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    IUndoPageEditRequest Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    IPrepareResult Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibraryUnmarkPart
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    IUnmarkPartRequest Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    IPrepareResult Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibraryUnmarkPlace
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    IUnmarkPlaceRequest Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    IPrepareResult Response { get; set; }
}

/// <summary>
/// This has the same request and response types as StartDraft, ITemplateRef in and IDraftSaved out;
/// only the interface tells the two apart.
/// </summary>
public interface ICreateLibrarySchemaQueriesLibraryUpdateFromSeed
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ITemplateRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    IDraftSaved Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibraryVersion
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    IVersionRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ITemplateForm Response { get; set; }
}

/// <summary>
/// This takes IVersionsRef rather than the single IVersionRef used by Version and VersionLayout. It
/// answers with the same ISubmissionChanges as SeedChanges and SubmissionChanges.
/// </summary>
public interface ICreateLibrarySchemaQueriesLibraryVersionChanges
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    IVersionsRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ISubmissionChanges Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibraryVersionLayout
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    IVersionRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    object Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibraryWithdraw
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ISubmissionRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    ISubmissionResult Response { get; set; }
}

/// <summary>
/// Replies with a list of IWordStyle; a null list is omitted, but an empty one is still sent.
/// </summary>
public interface ICreateLibrarySchemaQueriesLibraryWordStyles
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ITemplateRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    List<IWordStyle> Response { get; set; }
}

public interface ICreateLibrarySchemaQueriesLibraryWordTemplate
{
    [JsonProperty("request", NullValueHandling = NullValueHandling.Ignore)]
    ITemplateRef Request { get; set; }

    [JsonProperty("response", NullValueHandling = NullValueHandling.Ignore)]
    IWordTemplateFile Response { get; set; }
}
