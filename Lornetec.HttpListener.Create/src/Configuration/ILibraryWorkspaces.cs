namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>The workspaces of the libraries in use, one per library key.</summary>
public interface ILibraryWorkspaces
{
    /// <summary>The workspace of the library named by <paramref name="key"/>.</summary>
    LibraryWorkspace For(string key);
}
