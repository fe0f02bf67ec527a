/*
 * Result of a test run: a DOCX document as base64 text, and the text that each slot received.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface ITestResult {
        [JsonProperty("docxBase64", NullValueHandling=NullValueHandling.Ignore)]
        string DocxBase64 { get; set; }
        [JsonProperty("slots", NullValueHandling=NullValueHandling.Ignore)]
        List<ITestSlot> Slots { get; set; }
    }
}
