using Lornetec.Dms.SharePoint.Graph;
using Lornetec.Dms.SharePoint.Resolution;
using Lornetec.Identity;
using Lornetec.Ioc;
using GraphClientFactory = Lornetec.Dms.SharePoint.Graph.GraphClientFactory;

namespace Lornetec.Dms.SharePoint;

/// <summary>
///     Registers the SharePoint service, on the public cloud's Graph and the container's sign-in
///     (<see cref="IAuthCoordinator" />, which the product registers).
/// </summary>
public sealed class SharePointModule : BaseIocModule
{
    public override void Register(IocContainer container) =>
        container.RegisterSingleton<ISharePointService>(() =>
        {
            var auth = container.Get<IAuthCoordinator>();
            var graph = new GraphClientFactory(auth, SharePointCloudConfig.ResolveGraphBaseUrl());
            return new SharePointService(auth,
                new FileResolver(new OneDriveSyncRootCatalog(), new GraphShareResolver(graph, auth)), graph);
        });
}
