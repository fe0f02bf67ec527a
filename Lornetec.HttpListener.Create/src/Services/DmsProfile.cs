namespace Lornetec.HttpListener.Create.Services;

/// <summary>What the lawyer gave for a document's DMS profile when filing: its description, and answers to the profile fields by field name.</summary>
public sealed record DmsProfile
{
    public string? Description { get; init; }

    public IReadOnlyDictionary<string, string> Answers { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
}

/// <summary>A profile field the DMS needs and the filing has no value for: the field, its label and, for a dropdown, its choices.</summary>
public sealed record ProfileQuestion(string Field, string Label, IReadOnlyList<ProfileChoice> Choices);

/// <summary>One value a profile field offers.</summary>
public sealed record ProfileChoice(string Id, string Label);
