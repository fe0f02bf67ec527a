namespace Lornetec.HttpListener.Create.Services;

// How a Match pattern renders a term the document did not use (C-107).
public enum PatternHole
{
    /// <summary>
    /// None is 0, the default when no rendering is chosen.
    /// </summary>
    None,
    Slot,
    Term,
    Reference,
}
