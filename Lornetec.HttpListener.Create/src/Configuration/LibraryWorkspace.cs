using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>One firm's library, in the shape the host and the route layer share: where versions are written, what to
/// run after one has been published, and where the drawer puts its files.</summary>
public sealed record LibraryWorkspace(
    ILibraryPublisher Publisher,
    Func<CancellationToken, Task> AfterPublish,
    string DraftsRoot);
