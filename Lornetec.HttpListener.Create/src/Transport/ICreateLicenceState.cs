/*
 * Describes licence status as a flat set of JSON fields, with string fields left out when null.
 * The bool fields are value types, so they are always written, false included. Only DaysRemaining
 * and TrialUsed are nullable and can therefore be absent, which lets a reader tell "not known"
 * apart from zero or false.
 */
using Newtonsoft.Json;
using System;

namespace Lornetec.HttpListener.Create.Transport;

public interface ICreateLicenceState
{
    [JsonProperty("buyUrl", NullValueHandling = NullValueHandling.Ignore)]
    string BuyUrl { get; set; }

    /// <summary>
    /// Double? rather than an integer type, so a reply can carry fractional days such as 2.5; null
    /// omits the key entirely.
    /// </summary>
    [JsonProperty("daysRemaining", NullValueHandling = NullValueHandling.Ignore)]
    Double? DaysRemaining { get; set; }

    [JsonProperty("expired", NullValueHandling = NullValueHandling.Ignore)]
    bool Expired { get; set; }

    [JsonProperty("expiresOn", NullValueHandling = NullValueHandling.Ignore)]
    string ExpiresOn { get; set; }

    [JsonProperty("isTrial", NullValueHandling = NullValueHandling.Ignore)]
    bool IsTrial { get; set; }

    [JsonProperty("keyFromPolicy", NullValueHandling = NullValueHandling.Ignore)]
    bool KeyFromPolicy { get; set; }

    [JsonProperty("licenceType", NullValueHandling = NullValueHandling.Ignore)]
    string LicenceType { get; set; }

    [JsonProperty("licensed", NullValueHandling = NullValueHandling.Ignore)]
    bool Licensed { get; set; }

    [JsonProperty("licensedTo", NullValueHandling = NullValueHandling.Ignore)]
    string LicensedTo { get; set; }

    [JsonProperty("preview", NullValueHandling = NullValueHandling.Ignore)]
    bool Preview { get; set; }

    [JsonProperty("productKey", NullValueHandling = NullValueHandling.Ignore)]
    string ProductKey { get; set; }

    [JsonProperty("trialUrl", NullValueHandling = NullValueHandling.Ignore)]
    string TrialUrl { get; set; }

    [JsonProperty("trialUsed", NullValueHandling = NullValueHandling.Ignore)]
    bool? TrialUsed { get; set; }
}
