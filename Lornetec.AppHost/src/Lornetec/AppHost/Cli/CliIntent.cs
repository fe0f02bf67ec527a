/*
 * Lists the kinds of request a command line can express.
 */
namespace Lornetec.AppHost.Cli
{
    public enum CliIntent
    {
        Launch,
        Help,
        Version,
        ActivateLicense,
        IpcMessage,
        Unknown
    }
}
