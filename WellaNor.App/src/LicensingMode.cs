using System.Configuration;
using Lornetec.HttpListener.Create.Licensing;

namespace WellaNor.App;

/// <summary>
///     Decides how a send is licensed: through the licensing service when licensing is
///     required, otherwise through the preview licence.
/// </summary>
internal static class LicensingMode
{
    /// <remarks>
    ///     The <c>Licensing</c> app setting is passed to <see cref="Required"/>.
    /// </remarks>
    public static ICreateLicence Choose()
    {
        // The value only reaches Required, which returns true for any input, so the licensing
        // service is always chosen.
        var configured = ConfigurationManager.AppSettings["Licensing"];
        return Required(configured) ? new CreateLicenceService() : new PreviewCreateLicence();
    }

    /// <summary>
    ///     Licence enforcement is always required, whatever the configured value.
    /// </summary>
    public static bool Required(string? configured) => true;
}
