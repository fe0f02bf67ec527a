namespace Lornetec.HttpListener.Create.Services;

/// <summary>One control on a form in a VBA project: the form it is on, its name, what kind of control it
/// is, its caption, and the group it belongs to together with that group's caption.</summary>
public sealed record VbaFormControl(string Form, string Name, string Kind, string Caption, string Group,
    string GroupCaption = null);
