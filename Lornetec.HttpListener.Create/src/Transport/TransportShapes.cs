#pragma warning disable CS1591

namespace Lornetec.HttpListener.Create.Transport
{
    /// <summary>
    /// Seven optional keys for a migration record. Six of them (answered, assignedTo, checks,
    /// reason, state, templateId) also appear on IMigrationRecordView. The single source key has no
    /// same-named key there; the view carries sourceFolder, sourceKey, sourceName and sourcePath
    /// instead. Because nulls are dropped, an instance with only State set serializes as
    /// {"state":"..."} and nothing else.
    /// </summary>
    public interface IMigrationRecordChange
    {
        /// <summary>
        /// A null list is omitted, but an empty list is still written as [], so the two cases stay
        /// distinct in the JSON.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("answered", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Answered { get; set; }

        [Newtonsoft.Json.JsonProperty("assignedTo", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string AssignedTo { get; set; }

        /// <summary>
        /// Written as a JSON object of string values, such as {"a":"b"}. A null dictionary drops
        /// the key, while an empty one writes {}. A Dictionary created with the default comparer
        /// matches keys case-sensitively, so "A" and "a" are two entries.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("checks", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.Dictionary<string, string> Checks { get; set; }

        [Newtonsoft.Json.JsonProperty("reason", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Reason { get; set; }

        /// <summary>
        /// Only this type uses a bare "source" key for the record; in IMigrationSourceRef and
        /// IMigrationSimilar the same key name is also a single string.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("source", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Source { get; set; }

        [Newtonsoft.Json.JsonProperty("state", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string State { get; set; }

        [Newtonsoft.Json.JsonProperty("templateId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string TemplateId { get; set; }
    }

    /// <summary>
    /// A record with nineteen optional keys, every one dropped from the output when null. At,
    /// CheckedAt and DraftedAt are strings rather than DateTime, so this contract imposes no date
    /// type or format on them. GateReason and Importer use the same key names as IPublishRequest
    /// and IPrepareRequest respectively.
    /// </summary>
    public interface IMigrationRecordView
    {
        [Newtonsoft.Json.JsonProperty("answered", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Answered { get; set; }

        [Newtonsoft.Json.JsonProperty("assignedTo", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string AssignedTo { get; set; }

        /// <summary>
        /// At and By are paired keys here; CheckedAt/CheckedBy and DraftedAt/DraftedBy follow the
        /// same pattern, and each half is optional on its own.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("at", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string At { get; set; }

        [Newtonsoft.Json.JsonProperty("by", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string By { get; set; }

        [Newtonsoft.Json.JsonProperty("checkedAt", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string CheckedAt { get; set; }

        [Newtonsoft.Json.JsonProperty("checkedBy", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string CheckedBy { get; set; }

        [Newtonsoft.Json.JsonProperty("checks", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.Dictionary<string, string> Checks { get; set; }

        [Newtonsoft.Json.JsonProperty("draftedAt", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string DraftedAt { get; set; }

        [Newtonsoft.Json.JsonProperty("draftedBy", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string DraftedBy { get; set; }

        [Newtonsoft.Json.JsonProperty("gateReason", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string GateReason { get; set; }

        [Newtonsoft.Json.JsonProperty("importer", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Importer { get; set; }

        /// <summary>
        /// A nullable bool gives three cases when writing. Null omits the key, false writes false,
        /// and true writes true. On read, a missing key and an explicit null both leave the setter
        /// uncalled, so a receiver can't tell them apart.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("needsLornetec", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Nullable<bool> NeedsLornetec { get; set; }

        [Newtonsoft.Json.JsonProperty("reason", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Reason { get; set; }

        [Newtonsoft.Json.JsonProperty("sourceFolder", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string SourceFolder { get; set; }

        [Newtonsoft.Json.JsonProperty("sourceKey", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string SourceKey { get; set; }

        [Newtonsoft.Json.JsonProperty("sourceName", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string SourceName { get; set; }

        [Newtonsoft.Json.JsonProperty("sourcePath", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string SourcePath { get; set; }

        [Newtonsoft.Json.JsonProperty("state", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string State { get; set; }

        [Newtonsoft.Json.JsonProperty("templateId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string TemplateId { get; set; }
    }

    /// <summary>
    /// Combines one template's TemplateId and TemplateName with its Layout and Notes, and also
    /// holds a Templates list of IPreviewTemplate id/name pairs. The single id and the list are
    /// separate properties, and nothing here keeps them consistent.
    /// </summary>
    public interface IPagePreview
    {
        /// <summary>
        /// Serialized as a nested object through its own type's contract. A null layout removes the
        /// key entirely rather than writing null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("layout", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        IDraftLayout Layout { get; set; }

        [Newtonsoft.Json.JsonProperty("notes", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Notes { get; set; }

        [Newtonsoft.Json.JsonProperty("templateId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string TemplateId { get; set; }

        [Newtonsoft.Json.JsonProperty("templateName", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string TemplateName { get; set; }

        /// <summary>
        /// Each entry writes as {"id":...,"name":...}, and within an entry either key may be
        /// absent.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("templates", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<IPreviewTemplate> Templates { get; set; }
    }

    /// <summary>
    /// A role string with an Also list of strings. An empty Also still writes "also":[], while a
    /// null one is omitted.
    /// </summary>
    public interface IPartyRole
    {
        [Newtonsoft.Json.JsonProperty("also", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Also { get; set; }

        [Newtonsoft.Json.JsonProperty("role", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Role { get; set; }
    }

    /// <summary>
    /// A pair of marker strings. Either can be set alone, in which case only that key is written.
    /// </summary>
    public interface IPlaceholderMarks
    {
        [Newtonsoft.Json.JsonProperty("close", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Close { get; set; }

        [Newtonsoft.Json.JsonProperty("open", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Open { get; set; }
    }

    /// <summary>
    /// Root of the playbook tree. Rules holds IPlaybookRule items, and each of those can hold
    /// IPlaybookApproval items, so writing a playbook nests both levels inside it. Templates here
    /// is a list of plain strings, not IPreviewTemplate objects.
    /// </summary>
    public interface IPlaybook
    {
        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("name", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("rules", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<IPlaybookRule> Rules { get; set; }

        /// <summary>
        /// A nullable flag: left null it is absent from the JSON, and false is written explicitly.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("sample", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Nullable<bool> Sample { get; set; }

        [Newtonsoft.Json.JsonProperty("templates", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Templates { get; set; }
    }

    public interface IPlaybookApproval
    {
        [Newtonsoft.Json.JsonProperty("by", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string By { get; set; }

        [Newtonsoft.Json.JsonProperty("clause", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Clause { get; set; }
    }

    /// <summary>
    /// Approved is a list of plain strings, while NeedsApproval is a list of objects each carrying
    /// a by and a clause. The two keys therefore differ in shape even though both are lists.
    /// </summary>
    public interface IPlaybookRule
    {
        [Newtonsoft.Json.JsonProperty("approved", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Approved { get; set; }

        [Newtonsoft.Json.JsonProperty("family", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Family { get; set; }

        [Newtonsoft.Json.JsonProperty("needsApproval", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<IPlaybookApproval> NeedsApproval { get; set; }

        [Newtonsoft.Json.JsonProperty("note", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Note { get; set; }

        [Newtonsoft.Json.JsonProperty("standard", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Standard { get; set; }

        [Newtonsoft.Json.JsonProperty("topic", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Topic { get; set; }

        /// <summary>
        /// Typed as object, so on read Json.NET fills it with whatever token the JSON holds: 5
        /// arrives as a long, "x" as a string, and {"a":1} as a JObject. A caller has to check the
        /// runtime type before using it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("when", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        object When { get; set; }
    }

    /// <summary>
    /// Five optional strings for a prepare call. The wordFileBase64 key carries file content as
    /// text; base64 turns every 3 bytes into 4 characters, so a 30,000-byte file becomes 40,000
    /// characters inside the JSON string.
    /// </summary>
    public interface IPrepareRequest
    {
        [Newtonsoft.Json.JsonProperty("fileName", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string FileName { get; set; }

        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("importer", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Importer { get; set; }

        [Newtonsoft.Json.JsonProperty("kind", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Kind { get; set; }

        [Newtonsoft.Json.JsonProperty("wordFileBase64", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string WordFileBase64 { get; set; }
    }

    /// <summary>
    /// Holds what a prepare call returns: controls, form, guidance, styles and several string lists
    /// and maps. Regions and Slots are string-to-string maps, and each IPreparedControl carries a
    /// RegionId and a SlotId string. These types hold no check that a control's ids appear as keys
    /// in those maps.
    /// </summary>
    public interface IPrepareResult
    {
        [Newtonsoft.Json.JsonProperty("controls", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<IPreparedControl> Controls { get; set; }

        [Newtonsoft.Json.JsonProperty("form", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        ITemplateForm Form { get; set; }

        [Newtonsoft.Json.JsonProperty("guidance", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<IGuidance> Guidance { get; set; }

        [Newtonsoft.Json.JsonProperty("importer", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Importer { get; set; }

        [Newtonsoft.Json.JsonProperty("notes", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Notes { get; set; }

        /// <summary>
        /// Regions and Slots each write as a flat JSON object of strings. A null map drops its key,
        /// and an empty map writes {}.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("regions", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.Dictionary<string, string> Regions { get; set; }

        [Newtonsoft.Json.JsonProperty("slots", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.Dictionary<string, string> Slots { get; set; }

        [Newtonsoft.Json.JsonProperty("styles", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<IWordStyle> Styles { get; set; }

        /// <summary>
        /// A list of field names as plain strings. An empty list writes [] and a null one is left
        /// out.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("undeclaredFields", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> UndeclaredFields { get; set; }
    }

    /// <summary>
    /// One control entry keyed by fieldId, regionId and slotId strings. ToFix is a nullable bool,
    /// so an unset flag is omitted while false is written explicitly. Was is a plain string key
    /// like the others.
    /// </summary>
    public interface IPreparedControl
    {
        [Newtonsoft.Json.JsonProperty("fieldId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string FieldId { get; set; }

        [Newtonsoft.Json.JsonProperty("label", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Label { get; set; }

        [Newtonsoft.Json.JsonProperty("note", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Note { get; set; }

        [Newtonsoft.Json.JsonProperty("regionId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string RegionId { get; set; }

        [Newtonsoft.Json.JsonProperty("slotId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string SlotId { get; set; }

        [Newtonsoft.Json.JsonProperty("toFix", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Nullable<bool> ToFix { get; set; }

        [Newtonsoft.Json.JsonProperty("was", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Was { get; set; }
    }

    /// <summary>
    /// An id/name pair used as the element type of IPagePreview.Templates.
    /// </summary>
    public interface IPreviewTemplate
    {
        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("name", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Name { get; set; }
    }

    /// <summary>
    /// Two optional strings, draft and problem. Either, both or neither may be present, since each
    /// null is dropped independently.
    /// </summary>
    public interface IProposalDrafted
    {
        [Newtonsoft.Json.JsonProperty("draft", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Draft { get; set; }

        [Newtonsoft.Json.JsonProperty("problem", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Problem { get; set; }
    }

    /// <summary>
    /// A Problem string alongside a Proposals list. A null list is omitted rather than written as
    /// null, and an empty one writes [].
    /// </summary>
    public interface IProposalListing
    {
        [Newtonsoft.Json.JsonProperty("problem", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Problem { get; set; }

        [Newtonsoft.Json.JsonProperty("proposals", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<ILibraryProposal> Proposals { get; set; }
    }

    /// <summary>
    /// A bare id reference; IProposalVersionRef adds a version number to the same id key.
    /// </summary>
    public interface IProposalRef
    {
        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Id { get; set; }
    }

    /// <summary>
    /// Version is a double, so it can't be null and is always written, even when 0. Json.NET writes
    /// a whole double with a decimal point, so version 2 appears as 2.0.
    /// </summary>
    public interface IProposalVersionRef
    {
        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("version", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        double Version { get; set; }
    }

    /// <summary>
    /// A proposed clause with string fields and four string lists (changes, problems, questions,
    /// tags), each of which writes [] when empty and disappears when null.
    /// </summary>
    public interface IProposedClause
    {
        [Newtonsoft.Json.JsonProperty("category", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Category { get; set; }

        [Newtonsoft.Json.JsonProperty("changes", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Changes { get; set; }

        [Newtonsoft.Json.JsonProperty("description", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Description { get; set; }

        /// <summary>
        /// Typed as object rather than IProposedDuplicate, so on read it arrives as whatever token
        /// the JSON carries, for example a JObject for {"id":"x"}. It needs converting before its
        /// fields can be used.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("duplicate", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        object Duplicate { get; set; }

        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Id { get; set; }

        /// <summary>
        /// A double rather than a string. It is always written because a value type is never null,
        /// and 7 is written as 7.0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("key", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        double Key { get; set; }

        [Newtonsoft.Json.JsonProperty("name", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("preview", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Preview { get; set; }

        [Newtonsoft.Json.JsonProperty("problems", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Problems { get; set; }

        [Newtonsoft.Json.JsonProperty("questions", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Questions { get; set; }

        [Newtonsoft.Json.JsonProperty("tags", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Tags { get; set; }
    }

    /// <summary>
    /// Similarity is a double and so is always present, while InThisFile is a nullable bool that is
    /// omitted when null and written when false or true.
    /// </summary>
    public interface IProposedDuplicate
    {
        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("inThisFile", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Nullable<bool> InThisFile { get; set; }

        [Newtonsoft.Json.JsonProperty("name", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("similarity", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        double Similarity { get; set; }
    }

    /// <summary>
    /// Four optional strings. MustUpdate is typed as string here, not as the IMustUpdate shape
    /// declared below, so it carries plain text only.
    /// </summary>
    public interface IPublishRequest
    {
        [Newtonsoft.Json.JsonProperty("gateReason", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string GateReason { get; set; }

        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("mustUpdate", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string MustUpdate { get; set; }

        [Newtonsoft.Json.JsonProperty("notes", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Notes { get; set; }
    }

    /// <summary>
    /// Version is always written, as a double. RetiredFields and RetiredSlots are plain string
    /// lists that write [] when empty and are omitted when null.
    /// </summary>
    public interface IPublishResult
    {
        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("retiredFields", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> RetiredFields { get; set; }

        [Newtonsoft.Json.JsonProperty("retiredSlots", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> RetiredSlots { get; set; }

        [Newtonsoft.Json.JsonProperty("version", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        double Version { get; set; }
    }

    /// <summary>
    /// Two strings, id and regionId, that can each be absent independently.
    /// </summary>
    public interface IRegionRef
    {
        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("regionId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string RegionId { get; set; }
    }

    /// <summary>
    /// One source entry. Record is an untyped object, Size a double, Siblings a string list and
    /// Remembered a nullable bool. Only Size is guaranteed to appear in written JSON, because every
    /// other property is a nullable type.
    /// </summary>
    public interface IMigrationSource
    {
        [Newtonsoft.Json.JsonProperty("componentOf", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string ComponentOf { get; set; }

        [Newtonsoft.Json.JsonProperty("folder", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Folder { get; set; }

        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("key", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Key { get; set; }

        [Newtonsoft.Json.JsonProperty("kind", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Kind { get; set; }

        [Newtonsoft.Json.JsonProperty("libraryFolder", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string LibraryFolder { get; set; }

        [Newtonsoft.Json.JsonProperty("name", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Name { get; set; }

        /// <summary>
        /// Typed as object, so its JSON arrives as a JObject, JArray or primitive depending on what
        /// was sent, and callers must inspect it before use.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("record", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        object Record { get; set; }

        [Newtonsoft.Json.JsonProperty("remembered", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Nullable<bool> Remembered { get; set; }

        [Newtonsoft.Json.JsonProperty("sameAs", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string SameAs { get; set; }

        [Newtonsoft.Json.JsonProperty("siblings", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Siblings { get; set; }

        /// <summary>
        /// Always written because double can't be null. A size of 1024 is written as 1024.0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("size", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        double Size { get; set; }

        [Newtonsoft.Json.JsonProperty("unsupported", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Unsupported { get; set; }
    }

    /// <summary>
    /// A single source string under the key "source", the same key name used by
    /// IMigrationRecordChange and IMigrationSimilar.
    /// </summary>
    public interface IMigrationSourceRef
    {
        [Newtonsoft.Json.JsonProperty("source", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Source { get; set; }
    }

    /// <summary>
    /// Wraps a Sources list of IMigrationSource objects with Notes and a ProgressProblem string.
    /// Each nested source writes with its own keys, and the same null-dropping rule applies at
    /// every level.
    /// </summary>
    public interface IMigrationSources
    {
        [Newtonsoft.Json.JsonProperty("notes", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Notes { get; set; }

        [Newtonsoft.Json.JsonProperty("progressProblem", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string ProgressProblem { get; set; }

        [Newtonsoft.Json.JsonProperty("sources", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<IMigrationSource> Sources { get; set; }
    }

    /// <summary>
    /// An undo request carrying a reason and a TemplateIds list of strings. An empty list writes []
    /// and a null one is left out.
    /// </summary>
    public interface IMigrationUndo
    {
        [Newtonsoft.Json.JsonProperty("reason", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Reason { get; set; }

        [Newtonsoft.Json.JsonProperty("templateIds", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> TemplateIds { get; set; }
    }

    /// <summary>
    /// One id with a why string. IMigrationUndone.Refused is a list of these.
    /// </summary>
    public interface IMigrationUndoRefusal
    {
        [Newtonsoft.Json.JsonProperty("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("why", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Why { get; set; }
    }

    /// <summary>
    /// An undo result split into Removed ids as strings and Refused entries, each an id with a why.
    /// Either list may be absent when null.
    /// </summary>
    public interface IMigrationUndone
    {
        [Newtonsoft.Json.JsonProperty("refused", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<IMigrationUndoRefusal> Refused { get; set; }

        [Newtonsoft.Json.JsonProperty("removed", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Removed { get; set; }
    }

    /// <summary>
    /// Two strings, folder and zipName, each optional on its own.
    /// </summary>
    public interface IMigrationZip
    {
        [Newtonsoft.Json.JsonProperty("folder", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Folder { get; set; }

        [Newtonsoft.Json.JsonProperty("zipName", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string ZipName { get; set; }
    }

    /// <summary>
    /// A single reason string. IPublishRequest.MustUpdate is a separate plain string and is not
    /// typed as this shape.
    /// </summary>
    public interface IMustUpdate
    {
        [Newtonsoft.Json.JsonProperty("reason", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Reason { get; set; }
    }

    /// <summary>
    /// Here "sources" is a list of strings, whereas IMigrationSources uses the same key for a list
    /// of IMigrationSource objects. The two shapes are not interchangeable when deserializing.
    /// </summary>
    public interface IMigrationRemoveRequest
    {
        [Newtonsoft.Json.JsonProperty("sources", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Sources { get; set; }
    }

    /// <summary>
    /// One draft's entry with Binding as an untyped object, Options as a typed list, Decided as a
    /// nullable bool and the rest as strings. Decided is omitted when null, so only false or true
    /// reach the JSON.
    /// </summary>
    public interface IMigrationSharedDraft
    {
        /// <summary>
        /// Like the other object-typed properties, Binding deserializes to whatever token shape was
        /// sent, such as a JObject.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("binding", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        object Binding { get; set; }

        [Newtonsoft.Json.JsonProperty("decided", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Nullable<bool> Decided { get; set; }

        [Newtonsoft.Json.JsonProperty("label", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Label { get; set; }

        [Newtonsoft.Json.JsonProperty("name", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("options", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<IFieldOption> Options { get; set; }

        [Newtonsoft.Json.JsonProperty("templateId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string TemplateId { get; set; }

        [Newtonsoft.Json.JsonProperty("type", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Type { get; set; }
    }

    /// <summary>
    /// One question keyed by Field. Drafts nests IMigrationSharedDraft entries, and Decision is an
    /// untyped object that arrives as whatever token shape the JSON holds.
    /// </summary>
    public interface IMigrationSharedQuestion
    {
        [Newtonsoft.Json.JsonProperty("decision", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        object Decision { get; set; }

        [Newtonsoft.Json.JsonProperty("drafts", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<IMigrationSharedDraft> Drafts { get; set; }

        [Newtonsoft.Json.JsonProperty("field", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Field { get; set; }
    }

    /// <summary>
    /// Top of the shared-question tree: Questions holds IMigrationSharedQuestion items, each
    /// holding its own Drafts. Writing one instance therefore emits questions, then drafts, then
    /// options nested inside it. FilledFrom is a separate typed list, and Problem a plain string.
    /// </summary>
    public interface IMigrationSharedQuestions
    {
        [Newtonsoft.Json.JsonProperty("filledFrom", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<IFieldBinding> FilledFrom { get; set; }

        [Newtonsoft.Json.JsonProperty("problem", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Problem { get; set; }

        [Newtonsoft.Json.JsonProperty("questions", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<IMigrationSharedQuestion> Questions { get; set; }
    }

    /// <summary>
    /// Name and source strings plus a Similarity double. Similarity is always written, even when 0.
    /// </summary>
    public interface IMigrationSimilar
    {
        [Newtonsoft.Json.JsonProperty("name", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("similarity", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        double Similarity { get; set; }

        [Newtonsoft.Json.JsonProperty("source", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string Source { get; set; }
    }

    /// <summary>
    /// Prefixes is a string list, System a plain string property with that name, and WritableFields
    /// an untyped object whose JSON shape is left to whatever was sent.
    /// </summary>
    public interface IProfileWriterInfo
    {
        [Newtonsoft.Json.JsonProperty("prefixes", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        System.Collections.Generic.List<string> Prefixes { get; set; }

        [Newtonsoft.Json.JsonProperty("system", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string System { get; set; }

        [Newtonsoft.Json.JsonProperty("writableFields", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        object WritableFields { get; set; }
    }
}
