namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// A person a template library says belongs to it — known so that Create can be told not to publish the
/// same person's draft over the same person's template; see <see cref="FourEyes"/>.
/// </summary>
/// <param name="Name">The name the library itself keeps for them.</param>
/// <param name="Id">
/// What the library keeps as their id where it can say one; unset where it can only say a name.
/// </param>
public sealed record LibraryPerson(string Name, string? Id = null);
