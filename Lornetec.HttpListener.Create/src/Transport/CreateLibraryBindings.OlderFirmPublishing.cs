/*
 * Serves the firm-settings operations of the nested firm-operations class, mostly by handing each
 * request to the owning bindings object and its firm service. Publishing runs the owner's live
 * checks first and either returns a check result or goes on to publish. Roll-back and publish both
 * wrap the returned settings through the owner's Published helper. Log export runs on the thread
 * pool, and the version and thumbnail calls pass their results straight through.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lornetec.HttpListener.Common.Licensing.Policy;
using Lornetec.HttpListener.Common.Ops;
using Lornetec.HttpListener.Create.Authoring;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Licensing;
using Lornetec.HttpListener.Create.Services;
using Lornetec.WebFrame;
using Microsoft.AspNetCore.Http;
using ILogger = Lornetec.HttpListener.Common.Diagnostics.ILogger;

namespace Lornetec.HttpListener.Create.Transport;

public sealed partial class CreateLibraryBindings : IDisposable
{
    private sealed partial class FirmOperations
    {
        public async Task<object> FirmPublishAsync(
            FirmPublishRequest request,
            CancellationToken cancellationToken
        )
        {
            // A survey that turns something up - and one that is yet to be
            // made - stops the publish here, asking to be told again.
            var (problems, warnings) = await Owner
                .LiveMatterChecksAsync(request.Settings, cancellationToken)
                .ConfigureAwait(false);

            if (problems.Count > 0 || (warnings.Count > 0 && !request.Confirmed))
            {
                // A fuller check is only run when something must be reported, so its problems and
                // warnings can be merged with the live ones into one result.
                var problem = await Owner.Firm()
                    .CheckAsync(request.Settings, cancellationToken)
                    .ConfigureAwait(false);

                // Problems win over warnings, and Confirmed does not matter here. The live
                // warnings are dropped in this branch, and NeedsConfirmation stays unset.
                if (problems.Count > 0)
                {
                    return new FirmSettingsPublished
                    {
                        Check = problem with
                        {
                            Problems = [.. problem.Problems, .. problems],
                        },
                    };
                }

                // Example: no problems, two live warnings and Confirmed false lead here, with
                // those two added after the check's own warnings. Sending Confirmed true skips
                // this and publishes.
                return new FirmSettingsPublished
                {
                    NeedsConfirmation = true,
                    Check = problem with
                    {
                        Warnings = [.. problem.Warnings, .. warnings],
                    },
                };
            }

            // Confirmed is passed on so the firm service can apply its own confirmation rule too.
            var settings = await Owner.Firm()
                .PublishAsync(
                    request.Settings,
                    request.Confirmed,
                    cancellationToken
                )
                .ConfigureAwait(false);

            return Owner.Published(settings);
        }

        public async Task<object> FirmVersionAsync(
            FirmVersionRequest request,
            CancellationToken cancellationToken
        )
        {
            return await Owner.Firm()
                .ReadVersionAsync(request.Version, cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<object> FirmRollBackAsync(
            FirmRollBackRequest request,
            CancellationToken cancellationToken
        )
        {
            var settings = await Owner.Firm()
                .RollBackAsync(
                    request.Version,
                    request.Confirmed,
                    cancellationToken
                )
                .ConfigureAwait(false);

            // The rolledBack flag lets the same Published wrapper mark this result as a roll-back
            // rather than a fresh publish.
            return Owner.Published(settings, rolledBack: true);
        }

        public async Task<object> LogExportAsync(
            LogExportRequest request,
            CancellationToken cancellationToken
        )
        {
            // Called before the export for its effect, and its return value is discarded.
            Owner.Authoring();

            // The export is synchronous, so it runs on the thread pool. The token only stops it
            // from starting, not a run already under way.
            return await Task.Run(
                () =>
                    FirmLogExport.Run(
                        host.Settings,
                        request.From,
                        request.To,
                        request.Events
                    ),
                cancellationToken
            )
                .ConfigureAwait(false);
        }

        public async Task<object> ThumbnailAsync(
            ThumbnailRef request,
            CancellationToken cancellationToken
        )
        {
            // Passed straight to the owner with no extra handling.
            return await Owner
                .ThumbnailAsync(request, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
