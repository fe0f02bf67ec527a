namespace Lornetec.ExceptionHandling;

/// <summary>
/// A description of the application and platform, attached to fatal exception reports.
/// </summary>
public interface ISystemInfoProvider
{
    string ExtendedSystemInformation { get; }
}
