namespace Lornetec.HttpListener.Create.Services;

using System;
using System.Globalization;

/// <summary>
/// An order's activity in readable local time, twelve-hour — one place, because the clause pages and the order's own keep
/// the same stamp.
/// </summary>
public static class ClockTime
{
    /// <summary>
    /// The twelve-hour stamp for an order's activity.
    /// </summary>
    public static string Of(DateTime time)
    {
        // Midnight and noon read as 12, not 0; hour 13 gives 1.
        var hours = time.Hour % 12 == 0 ? 12 : time.Hour % 12;
        // Minutes pad to two digits, so 9:05 pm, not 9:5 pm.
        return $"{hours.ToString(CultureInfo.InvariantCulture)}:{time.Minute.ToString("00", CultureInfo.InvariantCulture)} "
            + (time.Hour < 12 ? "am" : "pm");
    }
}
