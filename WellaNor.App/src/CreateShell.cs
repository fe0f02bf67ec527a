namespace WellaNor.App
{
    /// <summary>Holds the tray icon while Create is running.</summary>
    public sealed class CreateShell
    {
        /// <summary>
        /// Null until something in this assembly assigns it.
        /// </summary>
        internal TrayIcon Tray { get; set; }
    }
}
