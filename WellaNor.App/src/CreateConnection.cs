using Lornetec.Dms.SharePoint;
using Lornetec.Dms.SharePoint.Auth;
using Lornetec.Dms.SharePoint.Graph;
using Lornetec.Dms.SharePoint.Resolution;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.Identity;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WellaNor.App;

/// <summary>
/// One Microsoft 365 connection the host can work with: its sign-in,
/// its Graph client and its SharePoint service.
/// </summary>
internal sealed class CreateConnection : IDisposable
{
    /// <summary>
    /// The auth coordinator that For creates. It is null for Default, whose coordinator belongs to
    /// the caller and is not disposed here.
    /// </summary>
    private readonly IDisposable? owned;

    private CreateConnection(string id, M365SignIn signIn,
        ISharePointService sharePoint, string? graphBaseUrl, IDisposable? owned)
    {
        Id = id;
        SignIn = signIn;
        SharePoint = sharePoint;
        // For Default, graphBaseUrl is null.
        Graph = new CreateGraph(signIn, graphBaseUrl);
        this.owned = owned;
    }

    /// <summary>Null for the built-in connection, otherwise the id of the
    /// configured connection.</summary>
    public string? Id { get; }
    public string Label => SignIn.Label;
    public M365SignIn SignIn { get; }
    public CreateGraph Graph { get; }
    public ISharePointService SharePoint { get; }

    /// <summary>The built-in connection on the public cloud, using the
    /// sign-in coordinator and SharePoint service it is given.</summary>
    public static CreateConnection Default(
        IAuthCoordinator auth, ISharePointService sharePoint, Func<string?>? tenant = null)
    {
        // Without a tenant source, the tenant is always null.
        M365SignIn signIn = new(auth, tenant ?? (() => null), "Microsoft 365", null, "https://login.microsoftonline.com");
        return new CreateConnection(null, signIn, sharePoint, null, null);
    }

    /// <summary>A configured connection with its own sign-in coordinator,
    /// token cache, Graph client and SharePoint service for its cloud and
    /// tenant.</summary>
    public static CreateConnection For(FirmConnection connection)
    {
        // A missing or unknown cloud name falls back to the public cloud.
        AzureCloudInstance cloud = Cloud(connection.Cloud);

        // The sources are evaluated on use. A connection without ClientId uses the current
        // registration. Without TenantId there is no authority override. The cache file name
        // includes the connection id, so connections never share tokens.
        AuthCoordinator auth = new(CreateEntraApp.Profile() with
        {
            DisplayName = connection.Label ?? connection.Id,
            ClientIdSource = () => connection.ClientId ?? CreateEntraApp.Current,
            CloudInstanceSource = () => cloud,
            AuthorityOverrideSource = connection.TenantId is null ? null
                : () => Authority(cloud) + "/" + connection.TenantId,
            CacheFileName = "wellanor_" + connection.Id + "_msal_cache.dat",
        });

        string graphBaseUrl = SharePointCloudConfig.GraphBaseUrl(cloud);
        GraphClientFactory graph = new(auth, graphBaseUrl);
        SharePointService sharePoint = new(auth,
            new FileResolver(new OneDriveSyncRootCatalog(), new GraphShareResolver(graph, auth)),
            graph);

        M365SignIn signIn = new(auth,
            () => connection.TenantId,
            connection.Label ?? connection.Id,
            connection.ClientId,
            Authority(cloud));
        // auth is passed as owned, so Dispose releases it together with the connection.
        return new CreateConnection(connection.Id, signIn, sharePoint, graphBaseUrl, auth);
    }

    /// <summary>The Microsoft 365 connections in the firm settings. There is
    /// always at least one: with none configured, the built-in default is
    /// returned.</summary>
    public static IReadOnlyList<CreateConnection> All(
        FirmSettingsDocument? firm, IAuthCoordinator auth,
        ISharePointService sharePoint, Func<string?>? defaultTenant = null)
    {
        // A null Connections list counts as empty. Only entries whose System is microsoft365 are
        // kept.
        List<CreateConnection> connections = (firm?.Connections ?? [])
            .Where(connection => connection.System == "microsoft365")
            .Select(For).ToList();
        // auth and sharePoint are only used for the built-in default. With any connection
        // configured, no default is added.
        return connections.Count == 0 ?
            [Default(auth, sharePoint, defaultTenant)] :
            connections;
    }

    static AzureCloudInstance Cloud(string cloud) => cloud switch
    {
        "usgov" => AzureCloudInstance.AzureUsGovernment,
        "china" => AzureCloudInstance.AzureChina,
        _ => AzureCloudInstance.AzurePublic,
    };

    /// <summary>
    /// One login host per cloud, matching the names mapped by Cloud.
    /// </summary>
    static string Authority(AzureCloudInstance cloud) => cloud switch
    {
        AzureCloudInstance.AzureChina => "https://login.chinacloudapi.cn",
        AzureCloudInstance.AzureUsGovernment => "https://login.microsoftonline.us",
        _ => "https://login.microsoftonline.com",
    };

    public void Dispose()
    {
        // Graph is disposed before the coordinator it signs in through.
        Graph.Dispose();
        owned?.Dispose();
    }
}
