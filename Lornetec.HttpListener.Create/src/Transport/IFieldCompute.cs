/*
 * Gathers the options of one field computation in a single flat object. It holds numeric inputs,
 * date flags, string lists for sum, subtract, join and years-between, and a table of
 * IFieldComputeRow entries. Every member is nullable or a reference type, so with null ignored an
 * instance writes only the members that are set.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport;

public interface IFieldCompute
{
    /// <summary>
    /// Add, By, Decimals and Rate are double?, so a value of 0 is still sent as 0 and only null is
    /// dropped.
    /// </summary>
    [JsonProperty("add", NullValueHandling = NullValueHandling.Ignore)]
    double? Add { get; set; }

    [JsonProperty("addPeriod", NullValueHandling = NullValueHandling.Ignore)]
    string AddPeriod { get; set; }

    [JsonProperty("by", NullValueHandling = NullValueHandling.Ignore)]
    double? By { get; set; }

    [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)]
    string Count { get; set; }

    [JsonProperty("date", NullValueHandling = NullValueHandling.Ignore)]
    string Date { get; set; }

    [JsonProperty("dayBefore", NullValueHandling = NullValueHandling.Ignore)]
    bool? DayBefore { get; set; }

    /// <summary>
    /// Decimals is a double, so a whole number such as 2 arrives as 2.0 and must be converted
    /// before it can serve as a count of places.
    /// </summary>
    [JsonProperty("decimals", NullValueHandling = NullValueHandling.Ignore)]
    double? Decimals { get; set; }

    [JsonProperty("firstOfMonth", NullValueHandling = NullValueHandling.Ignore)]
    bool? FirstOfMonth { get; set; }

    [JsonProperty("formatted", NullValueHandling = NullValueHandling.Ignore)]
    string Formatted { get; set; }

    [JsonProperty("grouped", NullValueHandling = NullValueHandling.Ignore)]
    bool? Grouped { get; set; }

    [JsonProperty("gst", NullValueHandling = NullValueHandling.Ignore)]
    string Gst { get; set; }

    /// <summary>
    /// Join, Subtract, Sum and YearsBetween hold strings in list order. An empty list is still
    /// written as [], and only a null list is omitted.
    /// </summary>
    [JsonProperty("join", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Join { get; set; }

    [JsonProperty("lookup", NullValueHandling = NullValueHandling.Ignore)]
    string Lookup { get; set; }

    [JsonProperty("multiply", NullValueHandling = NullValueHandling.Ignore)]
    string Multiply { get; set; }

    [JsonProperty("rate", NullValueHandling = NullValueHandling.Ignore)]
    double? Rate { get; set; }

    [JsonProperty("separator", NullValueHandling = NullValueHandling.Ignore)]
    string Separator { get; set; }

    [JsonProperty("subtract", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Subtract { get; set; }

    [JsonProperty("sum", NullValueHandling = NullValueHandling.Ignore)]
    List<string> Sum { get; set; }

    [JsonProperty("table", NullValueHandling = NullValueHandling.Ignore)]
    List<IFieldComputeRow> Table { get; set; }

    [JsonProperty("unit", NullValueHandling = NullValueHandling.Ignore)]
    string Unit { get; set; }

    [JsonProperty("yearsBetween", NullValueHandling = NullValueHandling.Ignore)]
    List<string> YearsBetween { get; set; }
}
