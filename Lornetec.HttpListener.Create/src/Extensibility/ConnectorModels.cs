using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// One profile field as the firm's connected system provides it: its label and value, whether
/// the firm set it, the field it maps to, and whether it is missing. A <see cref="Choices"/>
/// list makes it a dropdown.
/// </summary>
public sealed record ProfileShown(string Label, string Value, bool SetByFirm = false,
    string Field = null, bool Missing = false,
    IReadOnlyList<ProfileChoice> Choices = null);

/// <summary>
/// What the open folder contains, for navigating: the path to it (<paramref name="Trail"/>)
/// and the folders inside it.
/// </summary>
public sealed record FolderListing(IReadOnlyList<ChosenFolder> Trail,
    IReadOnlyList<ChosenFolder> Folders);

/// <summary>A document the user picked in a DMS picker, carried back to add as the revision.</summary>
public sealed record ChosenDocument(string Locator, string Name);

/// <summary>
/// A folder the user picked in a DMS folder picker: where it is, and the label that names it.
/// </summary>
public sealed record ChosenFolder(string Locator, string Label);
