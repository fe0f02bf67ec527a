namespace Lornetec.Settings;

/// <summary>Shows a type as a section of a settings document: the document and the member it is held under.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SettingsSectionAttribute : Attribute
{
    public SettingsSectionAttribute(string document, string member)
    {
        Document = document;
        Member = member;
    }

    public string Document { get; }

    public string Member { get; }

    /// <summary>Whether the section is a list of such items.</summary>
    public bool List { get; set; }

    public SettingsPresentation Presentation { get; set; }
}
