namespace Lornetec.Dms.SharePoint.Resolution;

/// <summary>The folders on this computer that OneDrive keeps in step with SharePoint libraries.</summary>
public sealed class OneDriveSyncRootCatalog;
