/*
 * Carries a Word template through JSON as a file name plus the .docx content encoded as a Base64
 * string.
 */
using Newtonsoft.Json;

namespace Lornetec.HttpListener.Create.Transport
{
    public interface IWordTemplateFile
    {
        [JsonProperty("docxBase64", NullValueHandling = NullValueHandling.Ignore)]
        string DocxBase64 { get; set; }

        [JsonProperty("fileName", NullValueHandling = NullValueHandling.Ignore)]
        string FileName { get; set; }
    }
}
