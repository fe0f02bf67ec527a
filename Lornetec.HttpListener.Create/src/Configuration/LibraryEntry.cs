namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>One template library on the firm's list: its key (the folder its copy lives in on this computer), where it
/// is, its name, how it is reached, whether it is the settings' own library, and the id it was last seen to have.</summary>
public sealed record LibraryEntry(
    string Key,
    string Location,
    string? Name,
    string? Connection,
    bool Primary,
    string? Desktop,
    string? LibraryId = null);
