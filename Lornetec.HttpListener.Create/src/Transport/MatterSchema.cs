/*
 * Declares the JSON shapes used for matter choices, log export, mark and question requests, matter
 * answers, connector info and matter previews as interfaces. Newtonsoft.Json maps each property to
 * the camelCase key in JsonProperty and ignores nulls. Nullable value types and references drop
 * out when null, while plain double and bool always appear in output. IMarkBox here is the element
 * type of ILaidMark.Boxes in the layout shapes. IMatterChoice is shared by ILiveMatterChoices and
 * IMatterChoices.
 */
#nullable disable
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;
public interface ILiveMatterChoices
{
    /// <summary>
    /// Matters, Mine and Recent are three separate lists of the same IMatterChoice shape. Each one
    /// is omitted independently when null.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("matters", NullValueHandling=NullValueHandling.Ignore)] List<IMatterChoice> Matters {get; set;}
    [Newtonsoft.Json.JsonProperty("mine", NullValueHandling=NullValueHandling.Ignore)] List<IMatterChoice> Mine {get; set;}
    /// <summary>
    /// Problem is a string beside the lists, so one response can carry both choices and a problem
    /// text.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("problem", NullValueHandling=NullValueHandling.Ignore)] string Problem {get; set;}
    [Newtonsoft.Json.JsonProperty("recent", NullValueHandling=NullValueHandling.Ignore)] List<IMatterChoice> Recent {get; set;}
}

public interface ILogExport
{
    [Newtonsoft.Json.JsonProperty("csv", NullValueHandling=NullValueHandling.Ignore)] string Csv {get; set;}
    /// <summary>
    /// Files, Rows and Skipped are non-nullable doubles, and Truncated is a plain bool. An export
    /// result therefore always writes all four, as 0 or false when unset.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("files", NullValueHandling=NullValueHandling.Ignore)] double Files {get; set;}
    [Newtonsoft.Json.JsonProperty("folder", NullValueHandling=NullValueHandling.Ignore)] string Folder {get; set;}
    [Newtonsoft.Json.JsonProperty("rows", NullValueHandling=NullValueHandling.Ignore)] double Rows {get; set;}
    [Newtonsoft.Json.JsonProperty("skipped", NullValueHandling=NullValueHandling.Ignore)] double Skipped {get; set;}
    [Newtonsoft.Json.JsonProperty("truncated", NullValueHandling=NullValueHandling.Ignore)] bool Truncated {get; set;}
}

public interface ILogExportRequest
{
    /// <summary>
    /// Events is a list of strings, while From and To are strings here, unlike the double From on
    /// ILayoutPagesRef.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("events", NullValueHandling=NullValueHandling.Ignore)] List<string> Events {get; set;}
    [Newtonsoft.Json.JsonProperty("from", NullValueHandling=NullValueHandling.Ignore)] string From {get; set;}
    [Newtonsoft.Json.JsonProperty("to", NullValueHandling=NullValueHandling.Ignore)] string To {get; set;}
}

public interface IMakeQuestionRequest
{
    [Newtonsoft.Json.JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)] string Id {get; set;}
    [Newtonsoft.Json.JsonProperty("label", NullValueHandling=NullValueHandling.Ignore)] string Label {get; set;}
    [Newtonsoft.Json.JsonProperty("wording", NullValueHandling=NullValueHandling.Ignore)] string Wording {get; set;}
}

public interface IMarkBox
{
    /// <summary>
    /// Box geometry and Page are doubles, so fractional coordinates such as 12.5 are kept. A box
    /// with unset fields is written as all zeros, not omitted.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("height", NullValueHandling=NullValueHandling.Ignore)] double Height {get; set;}
    [Newtonsoft.Json.JsonProperty("page", NullValueHandling=NullValueHandling.Ignore)] double Page {get; set;}
    [Newtonsoft.Json.JsonProperty("width", NullValueHandling=NullValueHandling.Ignore)] double Width {get; set;}
    [Newtonsoft.Json.JsonProperty("x", NullValueHandling=NullValueHandling.Ignore)] double X {get; set;}
    [Newtonsoft.Json.JsonProperty("y", NullValueHandling=NullValueHandling.Ignore)] double Y {get; set;}
}

public interface IMarkPartRequest
{
    /// <summary>
    /// First and Last are non-nullable doubles and are always sent. Force is bool?, so leaving it
    /// null omits "force" entirely.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("first", NullValueHandling=NullValueHandling.Ignore)] double First {get; set;}
    [Newtonsoft.Json.JsonProperty("force", NullValueHandling=NullValueHandling.Ignore)] bool? Force {get; set;}
    [Newtonsoft.Json.JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)] string Id {get; set;}
    [Newtonsoft.Json.JsonProperty("last", NullValueHandling=NullValueHandling.Ignore)] double Last {get; set;}
    [Newtonsoft.Json.JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)] string Name {get; set;}
    [Newtonsoft.Json.JsonProperty("repeat", NullValueHandling=NullValueHandling.Ignore)] string Repeat {get; set;}
    [Newtonsoft.Json.JsonProperty("source", NullValueHandling=NullValueHandling.Ignore)] string Source {get; set;}
    [Newtonsoft.Json.JsonProperty("when", NullValueHandling=NullValueHandling.Ignore)] string When {get; set;}
}

public interface IMarkPlaceRequest
{
    [Newtonsoft.Json.JsonProperty("fieldId", NullValueHandling=NullValueHandling.Ignore)] string FieldId {get; set;}
    [Newtonsoft.Json.JsonProperty("force", NullValueHandling=NullValueHandling.Ignore)] bool? Force {get; set;}
    [Newtonsoft.Json.JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)] string Id {get; set;}
    [Newtonsoft.Json.JsonProperty("label", NullValueHandling=NullValueHandling.Ignore)] string Label {get; set;}
    /// <summary>
    /// Paragraph and Start are doubles that are always written, so an unset request sends 0 for
    /// both rather than leaving them out.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("paragraph", NullValueHandling=NullValueHandling.Ignore)] double Paragraph {get; set;}
    [Newtonsoft.Json.JsonProperty("source", NullValueHandling=NullValueHandling.Ignore)] string Source {get; set;}
    [Newtonsoft.Json.JsonProperty("start", NullValueHandling=NullValueHandling.Ignore)] double Start {get; set;}
    [Newtonsoft.Json.JsonProperty("words", NullValueHandling=NullValueHandling.Ignore)] string Words {get; set;}
}

public interface IMatterAnswersRequest
{
    [Newtonsoft.Json.JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)] string Id {get; set;}
    [Newtonsoft.Json.JsonProperty("matterId", NullValueHandling=NullValueHandling.Ignore)] string MatterId {get; set;}
}

public interface IMatterChoice
{
    [Newtonsoft.Json.JsonProperty("clientName", NullValueHandling=NullValueHandling.Ignore)] string ClientName {get; set;}
    [Newtonsoft.Json.JsonProperty("clientNumber", NullValueHandling=NullValueHandling.Ignore)] string ClientNumber {get; set;}
    [Newtonsoft.Json.JsonProperty("description", NullValueHandling=NullValueHandling.Ignore)] string Description {get; set;}
    [Newtonsoft.Json.JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)] string Id {get; set;}
    [Newtonsoft.Json.JsonProperty("number", NullValueHandling=NullValueHandling.Ignore)] string Number {get; set;}
}

public interface IMatterChoices
{
    [Newtonsoft.Json.JsonProperty("matters", NullValueHandling=NullValueHandling.Ignore)] List<IMatterChoice> Matters {get; set;}
    /// <summary>
    /// More is a plain double, so it is written even when 0, beside the Matters list.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("more", NullValueHandling=NullValueHandling.Ignore)] double More {get; set;}
}

public interface IMatterConnectorInfo
{
    /// <summary>
    /// DefaultMap is object-typed and read as a JObject, JArray or primitive, so its structure must
    /// be checked at runtime.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("defaultMap", NullValueHandling=NullValueHandling.Ignore)] object DefaultMap {get; set;}
    [Newtonsoft.Json.JsonProperty("description", NullValueHandling=NullValueHandling.Ignore)] string Description {get; set;}
    [Newtonsoft.Json.JsonProperty("keyField", NullValueHandling=NullValueHandling.Ignore)] string KeyField {get; set;}
    [Newtonsoft.Json.JsonProperty("label", NullValueHandling=NullValueHandling.Ignore)] string Label {get; set;}
    /// <summary>
    /// Settings holds IConnectorSetting entries. The two bool flags that follow are always written,
    /// as false when unset.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("settings", NullValueHandling=NullValueHandling.Ignore)] List<IConnectorSetting> Settings {get; set;}
    [Newtonsoft.Json.JsonProperty("supportsCustomFields", NullValueHandling=NullValueHandling.Ignore)] bool SupportsCustomFields {get; set;}
    [Newtonsoft.Json.JsonProperty("supportsDiscovery", NullValueHandling=NullValueHandling.Ignore)] bool SupportsDiscovery {get; set;}
    [Newtonsoft.Json.JsonProperty("system", NullValueHandling=NullValueHandling.Ignore)] string System {get; set;}
}

public interface IMatterField
{
    [Newtonsoft.Json.JsonProperty("label", NullValueHandling=NullValueHandling.Ignore)] string Label {get; set;}
    [Newtonsoft.Json.JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)] string Name {get; set;}
}

public interface IMatterPreviewEmpty
{
    /// <summary>
    /// Empty and Of are both non-nullable doubles, so a preview entry always carries both counts,
    /// even as 0.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("empty", NullValueHandling=NullValueHandling.Ignore)] double Empty {get; set;}
    [Newtonsoft.Json.JsonProperty("of", NullValueHandling=NullValueHandling.Ignore)] double Of {get; set;}
    [Newtonsoft.Json.JsonProperty("target", NullValueHandling=NullValueHandling.Ignore)] string Target {get; set;}
}

public interface IMatterPreviewExample
{
    [Newtonsoft.Json.JsonProperty("from", NullValueHandling=NullValueHandling.Ignore)] string From {get; set;}
    /// <summary>
    /// Values is a string-to-string dictionary serialised as a JSON object whose keys and values
    /// are both strings.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("values", NullValueHandling=NullValueHandling.Ignore)] Dictionary<string, string> Values {get; set;}
}

public interface IMatterPreviewRow
{
    [Newtonsoft.Json.JsonProperty("clientName", NullValueHandling=NullValueHandling.Ignore)] string ClientName {get; set;}
    [Newtonsoft.Json.JsonProperty("description", NullValueHandling=NullValueHandling.Ignore)] string Description {get; set;}
    [Newtonsoft.Json.JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)] string Name {get; set;}
    /// <summary>
    /// NoFolder, NumberFromName and SameNumber are nullable, so each is omitted when null rather
    /// than written as false or 0.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("noFolder", NullValueHandling=NullValueHandling.Ignore)] bool? NoFolder {get; set;}
    [Newtonsoft.Json.JsonProperty("number", NullValueHandling=NullValueHandling.Ignore)] string Number {get; set;}
    [Newtonsoft.Json.JsonProperty("numberFromName", NullValueHandling=NullValueHandling.Ignore)] bool? NumberFromName {get; set;}
    [Newtonsoft.Json.JsonProperty("sameNumber", NullValueHandling=NullValueHandling.Ignore)] double? SameNumber {get; set;}
}
