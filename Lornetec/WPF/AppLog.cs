using log4net;

namespace Lornetec.WPF;

/// <summary>The app's loggers: one log4net logger a class, named after it.</summary>
public static class AppLog
{
    public static ILog Create(Type type) => LogManager.GetLogger(type);
}
