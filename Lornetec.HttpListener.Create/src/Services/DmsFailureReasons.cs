/*
 * Reason codes for a failed DMS step, as fixed lower camel-case strings, so each code is spelled
 * the same way wherever it is used.
 */
namespace Lornetec.HttpListener.Create.Services;

public static class DmsFailureReasons
{
    public const string SignedOut = "signedOut";
    public const string Other = "other";
    public const string NdOfficeMissing = "ndOfficeMissing";
    public const string Cancelled = "cancelled";
    public const string NoDocumentId = "noDocumentId";
    public const string Unconfirmed = "unconfirmed";
    public const string WrongRegion = "wrongRegion";
}
