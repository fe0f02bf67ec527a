/*
 * Bundles what a running app needs: the container, the command-line args, the options, and a
 * launch message that can be taken only once.
 */
using System.Threading;
using Lornetec.Ioc;
using Lornetec.Utilities.NetFramework.Windows;

namespace Lornetec.AppHost
{
    public sealed class AppRunContext
    {
        public AppRunContext(
            IocContainer container,
            string[] args,
            AppHostOptions options,
            string? launchMessage = null)
        {
            Container = container;
            Args = args;
            Options = options;
            pendingLaunchMessage = launchMessage;
        }

        public IocContainer Container { get; }
        public string[] Args { get; }
        public AppHostOptions Options { get; }

        /// <summary>
        /// Interlocked.Exchange gives the message to exactly one caller, even across threads; every
        /// later call gets null.
        /// </summary>
        public string? ClaimLaunchMessage() => Interlocked.Exchange(ref pendingLaunchMessage, null);

        public IDispatcherWrapper Dispatcher => Container.Get<IDispatcherWrapper>();

        private string? pendingLaunchMessage;
    }
}
