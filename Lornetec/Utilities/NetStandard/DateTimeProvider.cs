namespace Lornetec.Utilities.NetStandard;

/// <summary>The current time, read in one place.</summary>
public static class DateTimeProvider
{
    public static DateTime UtcNow => DateTime.UtcNow;
}
