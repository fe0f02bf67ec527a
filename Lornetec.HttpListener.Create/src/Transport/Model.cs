using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Transport;

// Whether the attached template was found, with a note for the person.
public interface IAttachTemplateReach
{
    /// <summary>
    /// Ignore only drops nulls; a bool is never null, so found:false is always written, as is every
    /// non-nullable bool and double here.
    /// </summary>
    [JsonProperty(PropertyName="found", NullValueHandling=NullValueHandling.Ignore)]
    bool Found { get; set; }
    /// <summary>
    /// A null note leaves the key out entirely; an empty string is still written as "note":"".
    /// </summary>
    [JsonProperty(PropertyName="note", NullValueHandling=NullValueHandling.Ignore)]
    string Note { get; set; }
}

// A text binding whose value does not fit its field (an off-list choice option, a
// number field holding words).
public interface IBindingProblem
{
    [JsonProperty(PropertyName="fieldId", NullValueHandling=NullValueHandling.Ignore)]
    string FieldId { get; set; }
    [JsonProperty(PropertyName="path", NullValueHandling=NullValueHandling.Ignore)]
    string Path { get; set; }
    [JsonProperty(PropertyName="problem", NullValueHandling=NullValueHandling.Ignore)]
    string Problem { get; set; }
    [JsonProperty(PropertyName="reason", NullValueHandling=NullValueHandling.Ignore)]
    string Reason { get; set; }
}

// A file to check for its attached template: path names the file.
public interface ICheckAttachTemplateRequest
{
    [JsonProperty(PropertyName="path", NullValueHandling=NullValueHandling.Ignore)]
    string Path { get; set; }
}

// How one staged clause fared in the bank Word file: drafted, or the error and
// problem that stopped it.
public interface IClauseBankDrafted
{
    [JsonProperty(PropertyName="code", NullValueHandling=NullValueHandling.Ignore)]
    string Code { get; set; }
    /// <summary>
    /// Drafted is always sent, even as false; error and problem appear only when set.
    /// </summary>
    [JsonProperty(PropertyName="drafted", NullValueHandling=NullValueHandling.Ignore)]
    bool Drafted { get; set; }
    [JsonProperty(PropertyName="error", NullValueHandling=NullValueHandling.Ignore)]
    string Error { get; set; }
    [JsonProperty(PropertyName="id", NullValueHandling=NullValueHandling.Ignore)]
    string Id { get; set; }
    /// <summary>
    /// Key is a double, so Newtonsoft writes a whole number with a fraction: key 3 goes out as 3.0.
    /// Whole numbers stay exact up to 2^53.
    /// </summary>
    [JsonProperty(PropertyName="key", NullValueHandling=NullValueHandling.Ignore)]
    double Key { get; set; }
    [JsonProperty(PropertyName="problem", NullValueHandling=NullValueHandling.Ignore)]
    string Problem { get; set; }
}

// Create UI stages the staged clauses in the bank Word file.
public interface IClauseBankImportRequest
{
    [JsonProperty(PropertyName="fileName", NullValueHandling=NullValueHandling.Ignore)]
    string FileName { get; set; }
    /// <summary>
    /// A null list leaves rows out; an empty list is still written as [].
    /// </summary>
    [JsonProperty(PropertyName="rows", NullValueHandling=NullValueHandling.Ignore)]
    List<IClauseBankRow> Rows { get; set; }
    [JsonProperty(PropertyName="split", NullValueHandling=NullValueHandling.Ignore)]
    IClauseBankSplit Split { get; set; }
    /// <summary>
    /// The whole Word file travels as base64, a third larger than the file: 300,000 bytes become
    /// 400,000 characters.
    /// </summary>
    [JsonProperty(PropertyName="wordFileBase64", NullValueHandling=NullValueHandling.Ignore)]
    string WordFileBase64 { get; set; }
}

// The outcome of a clause bank import, one row per clause.
public interface IClauseBankImported
{
    [JsonProperty(PropertyName="rows", NullValueHandling=NullValueHandling.Ignore)]
    List<IClauseBankDrafted> Rows { get; set; }
}

// The AI's answer for the clause bank: the proposed clauses in document order, the
// heading levels, notes on the whole thing, and which reader read the document.
public interface IClauseBankProposal
{
    [JsonProperty(PropertyName="clauses", NullValueHandling=NullValueHandling.Ignore)]
    List<IProposedClause> Clauses { get; set; }
    /// <summary>
    /// Levels are doubles, so heading level 2 is written as 2.0.
    /// </summary>
    [JsonProperty(PropertyName="headingLevels", NullValueHandling=NullValueHandling.Ignore)]
    List<double> HeadingLevels { get; set; }
    [JsonProperty(PropertyName="notes", NullValueHandling=NullValueHandling.Ignore)]
    List<string> Notes { get; set; }
    [JsonProperty(PropertyName="reader", NullValueHandling=NullValueHandling.Ignore)]
    string Reader { get; set; }
}

// Asks for the clause bank's Word file to be read and split into proposed clauses.
public interface IClauseBankReadRequest
{
    [JsonProperty(PropertyName="fileName", NullValueHandling=NullValueHandling.Ignore)]
    string FileName { get; set; }
    [JsonProperty(PropertyName="split", NullValueHandling=NullValueHandling.Ignore)]
    IClauseBankSplit Split { get; set; }
    [JsonProperty(PropertyName="wordFileBase64", NullValueHandling=NullValueHandling.Ignore)]
    string WordFileBase64 { get; set; }
}

// One decided clause row: the category, name and tags the person kept or set.
public interface IClauseBankRow
{
    [JsonProperty(PropertyName="category", NullValueHandling=NullValueHandling.Ignore)]
    string Category { get; set; }
    [JsonProperty(PropertyName="id", NullValueHandling=NullValueHandling.Ignore)]
    string Id { get; set; }
    /// <summary>
    /// Id and key appear again on IClauseBankDrafted, which carries the outcome for a row.
    /// </summary>
    [JsonProperty(PropertyName="key", NullValueHandling=NullValueHandling.Ignore)]
    double Key { get; set; }
    [JsonProperty(PropertyName="name", NullValueHandling=NullValueHandling.Ignore)]
    string Name { get; set; }
    [JsonProperty(PropertyName="tags", NullValueHandling=NullValueHandling.Ignore)]
    List<string> Tags { get; set; }
}

// How an explicit split was asked for: by what, at which heading level, and whether
// the heading stays with the clause.
public interface IClauseBankSplit
{
    [JsonProperty(PropertyName="by", NullValueHandling=NullValueHandling.Ignore)]
    string By { get; set; }
    /// <summary>
    /// Nullable, so an unset choice is left out of the JSON rather than sent as false.
    /// </summary>
    [JsonProperty(PropertyName="keepHeading", NullValueHandling=NullValueHandling.Ignore)]
    bool? KeepHeading { get; set; }
    /// <summary>
    /// Nullable like keepHeading, so a missing level stays distinct from level 0.
    /// </summary>
    [JsonProperty(PropertyName="level", NullValueHandling=NullValueHandling.Ignore)]
    double? Level { get; set; }
}

// Puts one library clause into a draft: clauseId names the clause, hostId the
// document it goes into.
public interface IClauseInTemplateRequest
{
    [JsonProperty(PropertyName="clauseId", NullValueHandling=NullValueHandling.Ignore)]
    string ClauseId { get; set; }
    [JsonProperty(PropertyName="hostId", NullValueHandling=NullValueHandling.Ignore)]
    string HostId { get; set; }
}

// One library clause as a whole: its text and meaning, the position taken in it, the
// questions it asks, and the drafts that use it.
public interface IClauseOverview
{
    [JsonProperty(PropertyName="category", NullValueHandling=NullValueHandling.Ignore)]
    string Category { get; set; }
    [JsonProperty(PropertyName="description", NullValueHandling=NullValueHandling.Ignore)]
    string Description { get; set; }
    [JsonProperty(PropertyName="id", NullValueHandling=NullValueHandling.Ignore)]
    string Id { get; set; }
    [JsonProperty(PropertyName="name", NullValueHandling=NullValueHandling.Ignore)]
    string Name { get; set; }
    [JsonProperty(PropertyName="negotiationNotes", NullValueHandling=NullValueHandling.Ignore)]
    string NegotiationNotes { get; set; }
    [JsonProperty(PropertyName="position", NullValueHandling=NullValueHandling.Ignore)]
    string Position { get; set; }
    [JsonProperty(PropertyName="positionOf", NullValueHandling=NullValueHandling.Ignore)]
    string PositionOf { get; set; }
    [JsonProperty(PropertyName="positionOfName", NullValueHandling=NullValueHandling.Ignore)]
    string PositionOfName { get; set; }
    [JsonProperty(PropertyName="questions", NullValueHandling=NullValueHandling.Ignore)]
    List<string> Questions { get; set; }
    [JsonProperty(PropertyName="tags", NullValueHandling=NullValueHandling.Ignore)]
    List<string> Tags { get; set; }
    [JsonProperty(PropertyName="text", NullValueHandling=NullValueHandling.Ignore)]
    string Text { get; set; }
    [JsonProperty(PropertyName="usedIn", NullValueHandling=NullValueHandling.Ignore)]
    List<IClauseUse> UsedIn { get; set; }
    /// <summary>
    /// Version is nullable and dropped when null, unlike the plain bool and double fields, which
    /// are always written.
    /// </summary>
    [JsonProperty(PropertyName="version", NullValueHandling=NullValueHandling.Ignore)]
    double? Version { get; set; }
}

// One question a clause asks: its id, its wording, its type, and its options.
public interface IClauseQuestion
{
    [JsonProperty(PropertyName="id", NullValueHandling=NullValueHandling.Ignore)]
    string Id { get; set; }
    [JsonProperty(PropertyName="label", NullValueHandling=NullValueHandling.Ignore)]
    string Label { get; set; }
    /// <summary>
    /// A null options list leaves the key out; type is free text, not an enum.
    /// </summary>
    [JsonProperty(PropertyName="options", NullValueHandling=NullValueHandling.Ignore)]
    List<IFieldOption> Options { get; set; }
    [JsonProperty(PropertyName="type", NullValueHandling=NullValueHandling.Ignore)]
    string Type { get; set; }
}

// One draft that holds the clause: the template, how it holds it, and whether only
// under a condition.
public interface IClauseUse
{
    /// <summary>
    /// Always written, so a use with no condition still says conditional:false.
    /// </summary>
    [JsonProperty(PropertyName="conditional", NullValueHandling=NullValueHandling.Ignore)]
    bool Conditional { get; set; }
    [JsonProperty(PropertyName="how", NullValueHandling=NullValueHandling.Ignore)]
    string How { get; set; }
    [JsonProperty(PropertyName="name", NullValueHandling=NullValueHandling.Ignore)]
    string Name { get; set; }
    [JsonProperty(PropertyName="templateId", NullValueHandling=NullValueHandling.Ignore)]
    string TemplateId { get; set; }
}

// One clause's wording: its kinds and its paragraphs. Editable means the rules can
// take a change safely; where they cannot, why says what stands in the way.
public interface IClauseWording
{
    /// <summary>
    /// Editable is always sent; why is present only when it was set.
    /// </summary>
    [JsonProperty(PropertyName="editable", NullValueHandling=NullValueHandling.Ignore)]
    bool Editable { get; set; }
    [JsonProperty(PropertyName="kinds", NullValueHandling=NullValueHandling.Ignore)]
    List<IWordingKind> Kinds { get; set; }
    [JsonProperty(PropertyName="paragraphs", NullValueHandling=NullValueHandling.Ignore)]
    List<IWordingParagraph> Paragraphs { get; set; }
    [JsonProperty(PropertyName="why", NullValueHandling=NullValueHandling.Ignore)]
    string Why { get; set; }
}

// One clause's wording as the Use pane asks for it to be stored on save (C-076-e).
public interface IClauseWordingChange
{
    [JsonProperty(PropertyName="id", NullValueHandling=NullValueHandling.Ignore)]
    string Id { get; set; }
    [JsonProperty(PropertyName="wording", NullValueHandling=NullValueHandling.Ignore)]
    IClauseWording Wording { get; set; }
}

// What a companion is needed for, why, and which questions it asks: problem names
// what stops it, leavesBlank the fields it leaves blank.
public interface ICompanionCheck
{
    [JsonProperty(PropertyName="asks", NullValueHandling=NullValueHandling.Ignore)]
    List<string> Asks { get; set; }
    [JsonProperty(PropertyName="label", NullValueHandling=NullValueHandling.Ignore)]
    string Label { get; set; }
    [JsonProperty(PropertyName="leavesBlank", NullValueHandling=NullValueHandling.Ignore)]
    List<string> LeavesBlank { get; set; }
    [JsonProperty(PropertyName="name", NullValueHandling=NullValueHandling.Ignore)]
    string Name { get; set; }
    [JsonProperty(PropertyName="problem", NullValueHandling=NullValueHandling.Ignore)]
    string Problem { get; set; }
    /// <summary>
    /// Questions are objects with an id and a label, while asks and leavesBlank are plain strings.
    /// </summary>
    [JsonProperty(PropertyName="questions", NullValueHandling=NullValueHandling.Ignore)]
    List<ICompanionQuestion> Questions { get; set; }
    [JsonProperty(PropertyName="template", NullValueHandling=NullValueHandling.Ignore)]
    string Template { get; set; }
}

// One numbered question of a companion.
public interface ICompanionQuestion
{
    [JsonProperty(PropertyName="id", NullValueHandling=NullValueHandling.Ignore)]
    string Id { get; set; }
    [JsonProperty(PropertyName="label", NullValueHandling=NullValueHandling.Ignore)]
    string Label { get; set; }
}

// One rule in an if or repeat switch, read in the person's terms ({"answered":true},
// {"equals":"E","field":"pleadingtype"}, {"not":...}, {"all"/"any":[...]}).
public interface ICondition
{
    /// <summary>
    /// all, any and not each hold further conditions, so one rule can be a tree of any depth.
    /// </summary>
    [JsonProperty(PropertyName="all", NullValueHandling=NullValueHandling.Ignore)]
    List<ICondition> All { get; set; }
    [JsonProperty(PropertyName="answered", NullValueHandling=NullValueHandling.Ignore)]
    bool? Answered { get; set; }
    [JsonProperty(PropertyName="any", NullValueHandling=NullValueHandling.Ignore)]
    List<ICondition> Any { get; set; }
    /// <summary>
    /// atLeast and atMost are nullable doubles: a bound of 0 is still sent, while an absent bound
    /// is left out.
    /// </summary>
    [JsonProperty(PropertyName="atLeast", NullValueHandling=NullValueHandling.Ignore)]
    double? AtLeast { get; set; }
    [JsonProperty(PropertyName="atMost", NullValueHandling=NullValueHandling.Ignore)]
    double? AtMost { get; set; }
    [JsonProperty(PropertyName="equals", NullValueHandling=NullValueHandling.Ignore)]
    string Equals { get; set; }
    [JsonProperty(PropertyName="field", NullValueHandling=NullValueHandling.Ignore)]
    string Field { get; set; }
    /// <summary>
    /// A null list leaves in out of the JSON, but an empty one is still written as [].
    /// </summary>
    [JsonProperty(PropertyName="in", NullValueHandling=NullValueHandling.Ignore)]
    List<string> In { get; set; }
    [JsonProperty(PropertyName="includes", NullValueHandling=NullValueHandling.Ignore)]
    string Includes { get; set; }
    [JsonProperty(PropertyName="not", NullValueHandling=NullValueHandling.Ignore)]
    ICondition Not { get; set; }
}

// One setting a connector asks for: its kind, its label, its name, and whether it
// is required.
public interface IConnectorSetting
{
    [JsonProperty(PropertyName="kind", NullValueHandling=NullValueHandling.Ignore)]
    string Kind { get; set; }
    [JsonProperty(PropertyName="label", NullValueHandling=NullValueHandling.Ignore)]
    string Label { get; set; }
    [JsonProperty(PropertyName="name", NullValueHandling=NullValueHandling.Ignore)]
    string Name { get; set; }
    /// <summary>
    /// Always written, so an optional setting still sends required:false.
    /// </summary>
    [JsonProperty(PropertyName="required", NullValueHandling=NullValueHandling.Ignore)]
    bool Required { get; set; }
}

// The pane's help tab: who the copy speaks as, what build it is, and the folders
// its files live in (C-139).
public interface ICreateAbout
{
    [JsonProperty(PropertyName="channel", NullValueHandling=NullValueHandling.Ignore)]
    string Channel { get; set; }
    [JsonProperty(PropertyName="dataFolder", NullValueHandling=NullValueHandling.Ignore)]
    string DataFolder { get; set; }
    [JsonProperty(PropertyName="logFolder", NullValueHandling=NullValueHandling.Ignore)]
    string LogFolder { get; set; }
    [JsonProperty(PropertyName="signedInAs", NullValueHandling=NullValueHandling.Ignore)]
    string SignedInAs { get; set; }
    [JsonProperty(PropertyName="version", NullValueHandling=NullValueHandling.Ignore)]
    string Version { get; set; }
}

// The copy's activation: the product key it was cut for, where one was recorded.
public interface ICreateActivation
{
    /// <summary>
    /// Left out of the JSON when no product key was recorded.
    /// </summary>
    [JsonProperty(PropertyName="productKey", NullValueHandling=NullValueHandling.Ignore)]
    string ProductKey { get; set; }
}

// What one integration connection needs from the person, or says it is failing
// (C-075): who it is signed in as, the approval link when approval is why it stands,
// and what the feature is called.
public interface ICreateConnectionStatus
{
    /// <summary>
    /// Present only when set; a null link leaves the key out of the reply.
    /// </summary>
    [JsonProperty(PropertyName="approvalLink", NullValueHandling=NullValueHandling.Ignore)]
    string ApprovalLink { get; set; }
    [JsonProperty(PropertyName="id", NullValueHandling=NullValueHandling.Ignore)]
    string Id { get; set; }
    [JsonProperty(PropertyName="label", NullValueHandling=NullValueHandling.Ignore)]
    string Label { get; set; }
    [JsonProperty(PropertyName="problem", NullValueHandling=NullValueHandling.Ignore)]
    string Problem { get; set; }
    [JsonProperty(PropertyName="signedInAs", NullValueHandling=NullValueHandling.Ignore)]
    string SignedInAs { get; set; }
    [JsonProperty(PropertyName="system", NullValueHandling=NullValueHandling.Ignore)]
    string System { get; set; }
}
