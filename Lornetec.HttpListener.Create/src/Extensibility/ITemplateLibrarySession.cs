using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// One open conversation with a template library's storage: reading its folders and files and, where the storage
/// allows, writing to it. Opened by <see cref="ITemplateLibraryBackend.OpenAsync"/>; dispose it when the call is done.
/// </summary>
public interface ITemplateLibrarySession : ILibrarySource, ILibraryPublisher, IDisposable
{
    /// <summary>Both halves describe the same storage.</summary>
    new string Description { get; }
}
