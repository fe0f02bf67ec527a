/*
 * Full definition of a template form as JSON: identity, kind and version, its fields and groups,
 * clause answers, defaults, styles and terms, region and slot maps, companions, migrations,
 * retirement data and publishing state. Collections are lists or string-to-string maps, several
 * parts are untyped objects, and any null member is omitted from the output.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ITemplateForm {
        [JsonProperty("alsoRequires", NullValueHandling=NullValueHandling.Ignore)]
        List<string> AlsoRequires { get; set; }
        [JsonProperty("category", NullValueHandling=NullValueHandling.Ignore)]
        string Category { get; set; }
        /// <summary>
        /// The clause entries here, and Published, Seed and Terms, are typed object, so Json.NET
        /// keeps their JSON as read (objects become JObject, arrays JArray) and callers must
        /// inspect the shape themselves.
        /// </summary>
        [JsonProperty("clauseAnswers", NullValueHandling=NullValueHandling.Ignore)]
        object ClauseAnswers { get; set; }
        [JsonProperty("clauseDefaults", NullValueHandling=NullValueHandling.Ignore)]
        object ClauseDefaults { get; set; }
        [JsonProperty("clauseStyles", NullValueHandling=NullValueHandling.Ignore)]
        object ClauseStyles { get; set; }
        [JsonProperty("clauseTerms", NullValueHandling=NullValueHandling.Ignore)]
        object ClauseTerms { get; set; }
        [JsonProperty("companionOnly", NullValueHandling=NullValueHandling.Ignore)]
        bool? CompanionOnly { get; set; }
        /// <summary>
        /// Companions, Fields, Groups, Guidance and Migrations hold interface types; Json.NET
        /// cannot construct an interface on its own, so reading into them needs concrete types or a
        /// converter.
        /// </summary>
        [JsonProperty("companions", NullValueHandling=NullValueHandling.Ignore)]
        List<ITemplateCompanion> Companions { get; set; }
        [JsonProperty("description", NullValueHandling=NullValueHandling.Ignore)]
        string Description { get; set; }
        /// <summary>
        /// DocId nests an ITemplateDocId object, and the docId key is left out entirely when it is
        /// null.
        /// </summary>
        [JsonProperty("docId", NullValueHandling=NullValueHandling.Ignore)]
        ITemplateDocId DocId { get; set; }
        [JsonProperty("fields", NullValueHandling=NullValueHandling.Ignore)]
        List<IFormField> Fields { get; set; }
        [JsonProperty("fileTo", NullValueHandling=NullValueHandling.Ignore)]
        string FileTo { get; set; }
        [JsonProperty("groups", NullValueHandling=NullValueHandling.Ignore)]
        List<IFormGroup> Groups { get; set; }
        [JsonProperty("guidance", NullValueHandling=NullValueHandling.Ignore)]
        List<IGuidance> Guidance { get; set; }
        [JsonProperty("id", NullValueHandling=NullValueHandling.Ignore)]
        string Id { get; set; }
        [JsonProperty("kind", NullValueHandling=NullValueHandling.Ignore)]
        string Kind { get; set; }
        [JsonProperty("migrations", NullValueHandling=NullValueHandling.Ignore)]
        List<IMigration> Migrations { get; set; }
        /// <summary>
        /// MinDesktopVersion is kept as a string, whereas Version and Schema are numbers.
        /// </summary>
        [JsonProperty("minDesktopVersion", NullValueHandling=NullValueHandling.Ignore)]
        string MinDesktopVersion { get; set; }
        [JsonProperty("mustUpdate", NullValueHandling=NullValueHandling.Ignore)]
        IMustUpdate MustUpdate { get; set; }
        [JsonProperty("name", NullValueHandling=NullValueHandling.Ignore)]
        string Name { get; set; }
        [JsonProperty("negotiationNotes", NullValueHandling=NullValueHandling.Ignore)]
        string NegotiationNotes { get; set; }
        [JsonProperty("position", NullValueHandling=NullValueHandling.Ignore)]
        string Position { get; set; }
        [JsonProperty("positionOf", NullValueHandling=NullValueHandling.Ignore)]
        string PositionOf { get; set; }
        [JsonProperty("published", NullValueHandling=NullValueHandling.Ignore)]
        object Published { get; set; }
        /// <summary>
        /// Regions and Slots map string keys to string values and appear in JSON as objects keyed
        /// by those strings.
        /// </summary>
        [JsonProperty("regions", NullValueHandling=NullValueHandling.Ignore)]
        Dictionary<string, string> Regions { get; set; }
        [JsonProperty("requires", NullValueHandling=NullValueHandling.Ignore)]
        List<string> Requires { get; set; }
        [JsonProperty("retired", NullValueHandling=NullValueHandling.Ignore)]
        IRetired Retired { get; set; }
        /// <summary>
        /// Schema is nullable and dropped when unset; Version below is a plain double that is
        /// always written and reads as 0 if missing.
        /// </summary>
        [JsonProperty("schema", NullValueHandling=NullValueHandling.Ignore)]
        double? Schema { get; set; }
        [JsonProperty("seed", NullValueHandling=NullValueHandling.Ignore)]
        object Seed { get; set; }
        [JsonProperty("slots", NullValueHandling=NullValueHandling.Ignore)]
        Dictionary<string, string> Slots { get; set; }
        [JsonProperty("tags", NullValueHandling=NullValueHandling.Ignore)]
        List<string> Tags { get; set; }
        [JsonProperty("terms", NullValueHandling=NullValueHandling.Ignore)]
        object Terms { get; set; }
        [JsonProperty("version", NullValueHandling=NullValueHandling.Ignore)]
        double Version { get; set; }
    }
}
