namespace Lornetec.HttpListener.Create.Extensibility;

// Single source of the contract version the running app reads. Bumped when the format
// page source changes; the docs-as-code gate checks it against the doc fingerprints.
public static class TemplateFormatContract
{
    /// <summary>
    /// A string, not a number, so "1.10" stays distinct from "1.1".
    /// </summary>
    public const string Version = "1.1";
}
