namespace Lornetec.HttpListener.Create.Services;

// What Handle old stamps does to each old stamp the walk turns up: leave it, remove it,
// or replace it.
public enum OldStampHandling
{
    /// <summary>
    /// Leave is 0, the default, so an unset choice touches nothing.
    /// </summary>
    Leave,
    Remove,
    Replace,
}
