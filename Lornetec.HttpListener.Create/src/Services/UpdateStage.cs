namespace Lornetec.HttpListener.Create.Services;

// The copy's own updater stage, on the wire as the lower-case word. Managed means a
// deployment system (MSIX, App Installer) owns the copy, so the in-app updater has
// nothing to do.
public enum UpdateStage
{
    /// <summary>
    /// Same members in the same order as ECreateUpdateStage; keep both lists in step when adding a
    /// stage.
    /// </summary>
    NotInstalled,
    Managed,
    Off,
    Idle,
    Checking,
    UpToDate,
    Downloading,
    Ready,
    Failed,
}
