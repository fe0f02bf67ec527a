using Microsoft.Identity.Client;

namespace Lornetec.Dms.SharePoint.Graph;

/// <summary>The Microsoft Graph host of each national cloud.</summary>
public static class SharePointCloudConfig
{
    public const string PublicGraphBaseUrl = "https://graph.microsoft.com/v1.0";

    public static string GraphBaseUrl(AzureCloudInstance cloud) => cloud switch
    {
        AzureCloudInstance.AzureUsGovernment => "https://graph.microsoft.us/v1.0",
        AzureCloudInstance.AzureChina => "https://microsoftgraph.chinacloudapi.cn/v1.0",
        _ => PublicGraphBaseUrl,
    };

    /// <summary>The Graph host when no cloud is named: the public cloud's.</summary>
    public static string ResolveGraphBaseUrl() => GraphBaseUrl(AzureCloudInstance.AzurePublic);
}
