/*
 * Declares the JSON shapes for a library, its choices, drafts, proposals, submissions, templates
 * and template versions as interfaces. Newtonsoft.Json maps each property to the camelCase key
 * named in JsonProperty. Nesting builds the tree: ILibrary holds ILibraryTemplate entries, each of
 * which holds ILibraryVersion entries, and ILibraryDraftListing holds ILibraryDraft entries. Every
 * member ignores nulls, so whether a key appears in output depends on its C# type. Nullable value
 * types and references vanish when null, while plain bool and double are always written. Nullable
 * reference checking is off, so string, list and object members carry no null annotations.
 */
#nullable disable
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;
public interface ILibrary
{
    /// <summary>
    /// The refusal texts are plain strings, so a null value drops the key from output rather than
    /// writing an empty value.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("approveRefused", NullValueHandling=NullValueHandling.Ignore)] string ApproveRefused {get; set;}
    /// <summary>
    /// CanPublish is a plain bool and is always written, as false when unset. FourEyes below is
    /// bool?, which lets output tell an absent value apart from false.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("canPublish", NullValueHandling=NullValueHandling.Ignore)] bool CanPublish {get; set;}
    [Newtonsoft.Json.JsonProperty("fourEyes", NullValueHandling=NullValueHandling.Ignore)] bool? FourEyes {get; set;}
    /// <summary>
    /// Newtonsoft fills object-typed members with a JObject, JArray or primitive value, depending
    /// on the JSON it reads. Code reading Identity, Libraries or Submissions must check the runtime
    /// type before using it.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("identity", NullValueHandling=NullValueHandling.Ignore)] object Identity {get; set;}
    [Newtonsoft.Json.JsonProperty("libraries", NullValueHandling=NullValueHandling.Ignore)] object Libraries {get; set;}
    [Newtonsoft.Json.JsonProperty("library", NullValueHandling=NullValueHandling.Ignore)] string Library {get; set;}
    [Newtonsoft.Json.JsonProperty("publishRefused", NullValueHandling=NullValueHandling.Ignore)] string PublishRefused {get; set;}
    [Newtonsoft.Json.JsonProperty("selected", NullValueHandling=NullValueHandling.Ignore)] string Selected {get; set;}
    [Newtonsoft.Json.JsonProperty("sourceFolder", NullValueHandling=NullValueHandling.Ignore)] string SourceFolder {get; set;}
    /// <summary>
    /// Declared as double? so that null omits the key, while 0 is still written as
    /// "sourceTemplates":0.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("sourceTemplates", NullValueHandling=NullValueHandling.Ignore)] double? SourceTemplates {get; set;}
    [Newtonsoft.Json.JsonProperty("submissions", NullValueHandling=NullValueHandling.Ignore)] object Submissions {get; set;}
    [Newtonsoft.Json.JsonProperty("submissionsProblem", NullValueHandling=NullValueHandling.Ignore)] string SubmissionsProblem {get; set;}
    /// <summary>
    /// Each template in this list carries its own Versions list of ILibraryVersion, giving a
    /// two-level nesting under one library.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("templates", NullValueHandling=NullValueHandling.Ignore)] List<ILibraryTemplate> Templates {get; set;}
}

public interface ILibraryChoice
{
    /// <summary>
    /// Serialises under the same "key" name as ILibrarySelect.Key, so a value read from one can be
    /// placed in the other without renaming.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("key", NullValueHandling=NullValueHandling.Ignore)] string Key {get; set;}
    [Newtonsoft.Json.JsonProperty("location", NullValueHandling=NullValueHandling.Ignore)] string Location {get; set;}
    [Newtonsoft.Json.JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)] string Name {get; set;}
    /// <summary>
    /// Primary is a non-nullable bool, so every serialised choice carries it, as false when unset.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("primary", NullValueHandling=NullValueHandling.Ignore)] bool Primary {get; set;}
    [Newtonsoft.Json.JsonProperty("refused", NullValueHandling=NullValueHandling.Ignore)] string Refused {get; set;}
}

public interface ILibraryDraft
{
    [Newtonsoft.Json.JsonProperty("at", NullValueHandling=NullValueHandling.Ignore)] string At {get; set;}
    [Newtonsoft.Json.JsonProperty("by", NullValueHandling=NullValueHandling.Ignore)] string By {get; set;}
    [Newtonsoft.Json.JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)] string Id {get; set;}
    [Newtonsoft.Json.JsonProperty("kind", NullValueHandling=NullValueHandling.Ignore)] string Kind {get; set;}
    [Newtonsoft.Json.JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)] string Name {get; set;}
}

public interface ILibraryDraftListing
{
    /// <summary>
    /// A null Drafts list is left out, while an empty list is written as []. Readers can therefore
    /// tell "no list sent" from "no drafts".
    /// </summary>
    [Newtonsoft.Json.JsonProperty("drafts", NullValueHandling=NullValueHandling.Ignore)] List<ILibraryDraft> Drafts {get; set;}
    /// <summary>
    /// Problem sits beside Drafts in the same object. A single listing can carry both a partial
    /// result and a problem string.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("problem", NullValueHandling=NullValueHandling.Ignore)] string Problem {get; set;}
}

public interface ILibraryDraftRef
{
    [Newtonsoft.Json.JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)] string Id {get; set;}
}

public interface ILibraryIdentity
{
    [Newtonsoft.Json.JsonProperty("libraryId", NullValueHandling=NullValueHandling.Ignore)] string LibraryId {get; set;}
    [Newtonsoft.Json.JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)] string Name {get; set;}
}

public interface ILibraryProposal
{
    [Newtonsoft.Json.JsonProperty("at", NullValueHandling=NullValueHandling.Ignore)] string At {get; set;}
    [Newtonsoft.Json.JsonProperty("by", NullValueHandling=NullValueHandling.Ignore)] string By {get; set;}
    [Newtonsoft.Json.JsonProperty("document", NullValueHandling=NullValueHandling.Ignore)] string Document {get; set;}
    [Newtonsoft.Json.JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)] string Id {get; set;}
    [Newtonsoft.Json.JsonProperty("kind", NullValueHandling=NullValueHandling.Ignore)] string Kind {get; set;}
    /// <summary>
    /// Like and Wording are object-typed, so their JSON shape is not fixed here and arrives as
    /// whatever token Newtonsoft reads.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("like", NullValueHandling=NullValueHandling.Ignore)] object Like {get; set;}
    [Newtonsoft.Json.JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)] string Name {get; set;}
    [Newtonsoft.Json.JsonProperty("preview", NullValueHandling=NullValueHandling.Ignore)] string Preview {get; set;}
    [Newtonsoft.Json.JsonProperty("versionOf", NullValueHandling=NullValueHandling.Ignore)] string VersionOf {get; set;}
    [Newtonsoft.Json.JsonProperty("wording", NullValueHandling=NullValueHandling.Ignore)] object Wording {get; set;}
}

public interface ILibrarySelect
{
    [Newtonsoft.Json.JsonProperty("key", NullValueHandling=NullValueHandling.Ignore)] string Key {get; set;}
}

public interface ILibrarySubmission
{
    [Newtonsoft.Json.JsonProperty("action", NullValueHandling=NullValueHandling.Ignore)] string Action {get; set;}
    /// <summary>
    /// BasedOn and Version are double?, so a whole number such as 2 round-trips as 2.0, and null
    /// omits the key.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("basedOn", NullValueHandling=NullValueHandling.Ignore)] double? BasedOn {get; set;}
    [Newtonsoft.Json.JsonProperty("decided", NullValueHandling=NullValueHandling.Ignore)] object Decided {get; set;}
    [Newtonsoft.Json.JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)] string Id {get; set;}
    [Newtonsoft.Json.JsonProperty("kind", NullValueHandling=NullValueHandling.Ignore)] string Kind {get; set;}
    /// <summary>
    /// MustUpdate is a string here but bool? on ILibraryVersion, although both use the key
    /// "mustUpdate". Values must not be copied between the two shapes unchanged.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("mustUpdate", NullValueHandling=NullValueHandling.Ignore)] string MustUpdate {get; set;}
    [Newtonsoft.Json.JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)] string Name {get; set;}
    [Newtonsoft.Json.JsonProperty("stale", NullValueHandling=NullValueHandling.Ignore)] bool? Stale {get; set;}
    [Newtonsoft.Json.JsonProperty("state", NullValueHandling=NullValueHandling.Ignore)] string State {get; set;}
    /// <summary>
    /// Submitted is a nested object typed by the ISubmissionStep interface, while Decided below is
    /// a loose object.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("submitted", NullValueHandling=NullValueHandling.Ignore)] ISubmissionStep Submitted {get; set;}
    [Newtonsoft.Json.JsonProperty("supersededBy", NullValueHandling=NullValueHandling.Ignore)] string SupersededBy {get; set;}
    [Newtonsoft.Json.JsonProperty("templateId", NullValueHandling=NullValueHandling.Ignore)] string TemplateId {get; set;}
    [Newtonsoft.Json.JsonProperty("version", NullValueHandling=NullValueHandling.Ignore)] double? Version {get; set;}
    [Newtonsoft.Json.JsonProperty("yours", NullValueHandling=NullValueHandling.Ignore)] bool? Yours {get; set;}
}

public interface ILibraryTemplate
{
    [Newtonsoft.Json.JsonProperty("category", NullValueHandling=NullValueHandling.Ignore)] string Category {get; set;}
    [Newtonsoft.Json.JsonProperty("companionOnly", NullValueHandling=NullValueHandling.Ignore)] bool? CompanionOnly {get; set;}
    /// <summary>
    /// Current is double?, while Draft and Offered below are plain bool. A template with no current
    /// version omits "current" but still writes "draft":false and "offered":false.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("current", NullValueHandling=NullValueHandling.Ignore)] double? Current {get; set;}
    [Newtonsoft.Json.JsonProperty("draft", NullValueHandling=NullValueHandling.Ignore)] bool Draft {get; set;}
    [Newtonsoft.Json.JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)] string Id {get; set;}
    [Newtonsoft.Json.JsonProperty("kind", NullValueHandling=NullValueHandling.Ignore)] string Kind {get; set;}
    [Newtonsoft.Json.JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)] string Name {get; set;}
    [Newtonsoft.Json.JsonProperty("offered", NullValueHandling=NullValueHandling.Ignore)] bool Offered {get; set;}
    [Newtonsoft.Json.JsonProperty("position", NullValueHandling=NullValueHandling.Ignore)] string Position {get; set;}
    [Newtonsoft.Json.JsonProperty("positionOf", NullValueHandling=NullValueHandling.Ignore)] string PositionOf {get; set;}
    [Newtonsoft.Json.JsonProperty("questions", NullValueHandling=NullValueHandling.Ignore)] object Questions {get; set;}
    [Newtonsoft.Json.JsonProperty("supersededBy", NullValueHandling=NullValueHandling.Ignore)] string SupersededBy {get; set;}
    /// <summary>
    /// Tags is a list of plain strings. A null list is omitted, and an empty list is written as [].
    /// </summary>
    [Newtonsoft.Json.JsonProperty("tags", NullValueHandling=NullValueHandling.Ignore)] List<string> Tags {get; set;}
    [Newtonsoft.Json.JsonProperty("terms", NullValueHandling=NullValueHandling.Ignore)] object Terms {get; set;}
    [Newtonsoft.Json.JsonProperty("versions", NullValueHandling=NullValueHandling.Ignore)] List<ILibraryVersion> Versions {get; set;}
}

public interface ILibraryVersion
{
    /// <summary>
    /// Fields, Slots and Version are non-nullable doubles, so every serialised version carries all
    /// three, as 0 when unset.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("fields", NullValueHandling=NullValueHandling.Ignore)] double Fields {get; set;}
    /// <summary>
    /// bool? keeps three states on the wire: true, false, or key absent when null.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("mustUpdate", NullValueHandling=NullValueHandling.Ignore)] bool? MustUpdate {get; set;}
    [Newtonsoft.Json.JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)] string Name {get; set;}
    /// <summary>
    /// Published is object-typed, so its JSON form is whatever token was read, not a fixed date or
    /// flag type.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("published", NullValueHandling=NullValueHandling.Ignore)] object Published {get; set;}
    [Newtonsoft.Json.JsonProperty("slots", NullValueHandling=NullValueHandling.Ignore)] double Slots {get; set;}
    [Newtonsoft.Json.JsonProperty("version", NullValueHandling=NullValueHandling.Ignore)] double Version {get; set;}
}
