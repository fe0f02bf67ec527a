namespace Lornetec.HttpListener.Create.Extensibility;

// Allowed kind values for an honest-report note and for trackingChange.kind in
// import-result.json. Free text never feeds follow-up; the admin host rewrites it
// if the model returns something else.
public static class ImportNoteKinds
{
    public const string Place = "place";
    public const string Question = "question";
    public const string Condition = "condition";
    public const string Repeat = "repeat";
    public const string Clause = "clause";
    public const string External = "external";
    /// <summary>
    /// entryPoint is the only camel-case value here; callers compare the string itself, so keep its
    /// exact casing.
    /// </summary>
    public const string EntryPoint = "entryPoint";
    public const string Unreadable = "unreadable";
    /// <summary>
    /// Other stays in the list as the catch-all kind among the allowed values.
    /// </summary>
    public const string Other = "other";
}
