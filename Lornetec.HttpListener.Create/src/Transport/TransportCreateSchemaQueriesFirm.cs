#pragma warning disable

using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Lornetec.HttpListener.Common;

namespace Lornetec.HttpListener.Create.Transport
{
    /// <summary>
    /// Request payload the builder clicked 'Preview search' with.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesFirmPreviewSearch {
        /// <summary>
        /// The wire names "request" and "response" are fixed here, so renaming the C# property does
        /// not change the JSON. With NullValueHandling.Ignore, a null value is left out rather than
        /// written as null.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IMatterSourceSearch Request { get; set; }

        /// <summary>
        /// Payload with all matter sources and associated metadata.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IMatterSourcePreview Response { get; set; }
    }

    /// <summary>
    /// Request made by the builder to publish the firm profile.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesFirmPublish {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IFirmPublishRequest Request { get; set; }

        /// <summary>
        /// Current firm settings. The publish happens immediately, so this always represents the new state.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IFirmSettingsPublished Response { get; set; }
    }

    /// <summary>
    /// Read firm settings for the specified instance.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesFirmRead {
        /// <summary>
        /// Typed as object, so the contract fixes no request shape and any JSON value binds here.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        object Request { get; set; }

        /// <summary>
        /// Shows firm settings as-is.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IFirmSettingsListing Response { get; set; }
    }

    /// <summary>
    /// Roll back the specified instance to one of its published firm versions.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesFirmRollBack {
        /// <summary>
        /// Shares IFirmSettingsPublished with publish, so changing that type changes both responses
        /// at once.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IFirmRollBackRequest Request { get; set; }

        /// <summary>
        /// Current firm settings. The roll-back happens immediately, so this always represents the new state.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IFirmSettingsPublished Response { get; set; }
    }

    /// <summary>
    /// Add a firm.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesFirmSignIn {
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IFirmConnection Request { get; set; }

        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        IFirmSignIn Response { get; set; }
    }

    /// <summary>
    /// Change active version on a firm.
    /// </summary>
    public interface ICreateLibrarySchemaQueriesFirmVersion {
        /// <summary>
        /// Documented as always null, so NullValueHandling.Ignore drops the "response" key from the
        /// serialized reply; clients see no key rather than a null value.
        /// </summary>
        [JsonProperty("request", NullValueHandling=NullValueHandling.Ignore)]
        IFirmVersionRequest Request { get; set; }

        /// <summary>
        /// Always null.
        /// </summary>
        [JsonProperty("response", NullValueHandling=NullValueHandling.Ignore)]
        object Response { get; set; }
    }

}
