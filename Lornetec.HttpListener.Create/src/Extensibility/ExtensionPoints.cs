/*
 * Nine fixed extension-point names, lower-case and hyphenated, passed as the extensionPoint
 * argument of IExtensionRegistrar.Add; the exact string is the key, so connector and
 * matter-connector are separate points.
 */
namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>The names of the extension points a plug-in registers its extensions under.</summary>
public static class ExtensionPoints
{
    public const string Connector = "connector";

    public const string MatterConnector = "matter-connector";

    public const string ProfileWriter = "profile-writer";

    public const string DmsTarget = "dms-target";

    public const string LibraryBackend = "library-backend";

    public const string TemplateFormat = "template-format";

    public const string ClauseBank = "clause-bank";

    public const string BindingResolver = "binding-resolver";

    public const string ContactSource = "contact-source";
}
