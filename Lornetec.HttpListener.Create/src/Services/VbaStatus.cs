namespace Lornetec.HttpListener.Create.Services;

// What the read of a file's Basic macros found (C-183-b): no Basic part at all,
// read to the end, checked out so the part could not be opened, a Word-made file
// whose Basic part holds no readable macro, or a part that was there but would not
// read so the walk found only part of it.
public enum VbaStatus
{
    None,
    Read,
    /// <summary>
    /// Locked means the part exists but couldn't be opened; Unreadable means only part of it was
    /// walked.
    /// </summary>
    Locked,
    NoSource,
    Unreadable
}
