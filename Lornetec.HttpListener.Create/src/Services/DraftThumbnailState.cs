namespace Lornetec.HttpListener.Create.Services;

// How a draft's thumbnail stands. Ready means a fetch of draftThumbnail carries a
// picture; the rest are fallbacks the pane draws itself rather than failed fetches.
public enum DraftThumbnailState
{
    /// <summary>
    /// Ready is 0, the default, so an unset state reads as Ready.
    /// </summary>
    Ready,
    Drawing,
    NoWord,
    Failed,
}
