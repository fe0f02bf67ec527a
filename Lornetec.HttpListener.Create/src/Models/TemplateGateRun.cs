using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Models;

/// <summary>One gate decision taken on a draft, and when.</summary>
public sealed record TemplateGateRun(TemplateGateResult Result, string At, bool Overridden)
{
    /// <summary>What the gate was asked for: a local try-out, a publish, or a submission.</summary>
    public const string Check = "check";
    /// <summary>
    /// Publish and Submit are the other two purposes the summary above Check names.
    /// </summary>
    public const string Publish = "publish";
    public const string Submit = "submit";
}
