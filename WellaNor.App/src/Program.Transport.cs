using log4net.Appender;
using log4net.Layout;

namespace WellaNor.App;

internal static partial class Program
{
    /// <summary>The log file's own appender: a rolling file with its size limit and backups.</summary>
    internal static RollingFileAppender LogAppender(string logPath)
    {
        // A line ends like "INFO  [S1] WellaNor.App.Program - WellaNor starting". The level pads to
        // five characters, and S shows the Windows session.
        var layout = new PatternLayout("%date %-5level [S%property{session}] %logger - %message%newline");
        layout.ActivateOptions();

        var roller = new RollingFileAppender();
        roller.File = logPath;
        roller.Layout = layout;
        roller.AppendToFile = true;
        // At 10 MB the file rolls. With 3 backups, create.log plus .1 to .3 hold at most about 40
        // MB.
        roller.MaximumFileSize = "10MB";
        roller.MaxSizeRollBackups = 3;

        // One file, several processes: each write takes a lock shared across processes.
        roller.LockingModel = new FileAppender.InterProcessLock();
        return roller;
    }
}
