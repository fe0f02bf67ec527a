using System.Globalization;

namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>
    /// The one place the firm's culture is named, so dates are formatted the firm's way
    /// rather than the user's machine's.
    /// </summary>
    public static class FirmCulture
    {
        public const string DefaultName = "en-AU";

        public static CultureInfo From(ICreateSettings settings) => Named(settings.Get("culture"));

        internal static CultureInfo Named(string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                try
                {
                    // predefinedOnly throws CultureNotFoundException for names the system does not
                    // know, rather than building a custom culture.
                    var culture = CultureInfo.GetCultureInfo(name.Trim(), predefinedOnly: true);
                    // The invariant culture is never returned. It falls back to en-AU instead.
                    if (!culture.Equals(CultureInfo.InvariantCulture))
                        return culture;
                }
                catch (CultureNotFoundException)
                {
                    // Mistyped name: fall back to the default.
                }
            }

            return CultureInfo.GetCultureInfo(DefaultName);
        }
    }
}
