/*
 * Shape of a region rule as exchanged in JSON, keyed by the lower-camel names in each attribute; a
 * member left null is omitted when written, and a JSON null leaves it unset when read.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IRegionRule {
        [JsonProperty("block", NullValueHandling=NullValueHandling.Ignore)]
        string Block { get; set; }
        [JsonProperty("clause", NullValueHandling=NullValueHandling.Ignore)]
        string Clause { get; set; }
        [JsonProperty("clauses", NullValueHandling=NullValueHandling.Ignore)]
        string Clauses { get; set; }
        /// <summary>
        /// ClauseStyles and Terms are plain object, so their JSON content stays in whatever form
        /// Json.NET reads it into, with no fixed schema here.
        /// </summary>
        [JsonProperty("clauseStyles", NullValueHandling=NullValueHandling.Ignore)]
        object ClauseStyles { get; set; }
        [JsonProperty("description", NullValueHandling=NullValueHandling.Ignore)]
        string Description { get; set; }
        [JsonProperty("repeat", NullValueHandling=NullValueHandling.Ignore)]
        string Repeat { get; set; }
        [JsonProperty("terms", NullValueHandling=NullValueHandling.Ignore)]
        object Terms { get; set; }
        /// <summary>
        /// When holds an ICondition; Json.NET cannot create an interface by itself, so reading this
        /// needs a concrete type or a converter.
        /// </summary>
        [JsonProperty("when", NullValueHandling=NullValueHandling.Ignore)]
        ICondition When { get; set; }
    }
}
