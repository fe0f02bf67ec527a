namespace Lornetec.Dms.SharePoint.Resolution;

/// <summary>Finds a file's SharePoint item: from its synced folder on this computer, or by its address.</summary>
public sealed class FileResolver(OneDriveSyncRootCatalog syncRoots, GraphShareResolver shares);
