using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// A variable's file-level declaration, as a grammar read it from its own match.
///
/// <para>
/// <b>Type</b> is the <em>family</em> of captured value.
/// <b>Label</b> is the variable's own explainer, the only human words on its line.
/// <b>Options</b> are the choices the declaration offers, in order.
/// <b>Prompt</b> is how the variable's short answer is called.
/// </para>
/// </summary>
/// <param name="Type">The family of captured value.</param>
/// <param name="Label">The variable's own explainer. Null where a form declared none.</param>
/// <param name="Options">The option list, in order.</param>
/// <param name="Prompt">How the variable's short answer is called.</param>
/// <param name="List">The list this variable repeats over. Null where it names none.</param>
/// <param name="Computed">The computation this variable's value is made by - 'computation',
/// or 'itemNumber' for a running ordinal - rather than any kind of
/// question. Null where nothing names one.</param>
/// <param name="Compute">The compute element for this variable.
/// Null where it was not embedded.</param>
public sealed record MarkupVariable(string Type, string? Label = null, IReadOnlyList<string>? Options = null, string? Prompt = null, string? List = null, string? Computed = null, TemplateCompute? Compute = null)
{
    /// <summary>
    /// These are the two values Computed is documented to carry. itemNumber marks a running
    /// ordinal, not a computation.
    /// </summary>
    public const string Computation = "computation";
    public const string ItemNumber = "itemNumber";
}
