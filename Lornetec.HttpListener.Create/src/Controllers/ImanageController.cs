using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Sources;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// The iManage embed's route in. The firm's DMS opens <c>/imanage/new</c> in an embed.
/// This page asks iManage for the document the lawyer has selected and then hands it
/// to Create (<c>wellanor://new?source=imanage&amp;id=...</c>). The iManage
/// server is the one named by the firm's iManage connections. With no such connection,
/// the page sends Create to <c>problem=noConnection</c> instead. No auth.
/// </summary>
[Route("imanage")]
[ApiController]
[ApiExplorerSettings(IgnoreApi = true)]
public sealed class ImanageController : ControllerBase
{
    /// <summary>
    /// Built once per process. JsonSerializer.Serialize emits a quoted and escaped JavaScript
    /// string literal, so the URL drops straight into the script.
    /// </summary>
    private static readonly string NoConnectionPage =
        "<!doctype html><html><body><script>window.location.href = "
        + JsonSerializer.Serialize("wellanor://new?source=imanage&problem=noConnection")
        + ";</script></body></html>";

    private readonly CreateHostContext _host;

    public ImanageController(CreateHostContext host)
    {
        _host = host;
    }

    [HttpGet("new")]
    public ContentResult New()
    {
        // Only iManage connections that name a server count. A missing Firm gives an empty list
        // and so the no-connection page. The trailing slash is trimmed so that appending
        // "/js/imanageApi.js" does not produce a double slash.
        var servers = (_host.Settings.Firm?.Connections ?? Array.Empty<FirmConnection>())
            .Where(connection => connection.System == "imanage" && connection.Server != null)
            .Select(connection => connection.Server!.TrimEnd('/'))
            .ToList();
        var server = ServerFor(servers, Request.Headers.Referer.ToString());

        return Content(
            server == null ? NoConnectionPage : Page(server),
            "text/html; charset=utf-8");
    }

    /// <summary>
    /// The firm at hand, not just any firm. The connection whose server matches
    /// the referrer's authority is chosen. A request with no referrer (a deep link) or
    /// no match falls back to the first connection in the file.
    /// </summary>
    internal static string? ServerFor(IReadOnlyList<string> servers, string referrer)
    {
        if (servers.Count == 0)
        {
            return null;
        }

        // An empty or relative Referer does not parse as absolute, so matching is skipped and the
        // first server is used.
        if (Uri.TryCreate(referrer, UriKind.Absolute, out var origin))
        {
            foreach (var server in servers)
            {
                // Authority covers host and any non-default port, compared case-insensitively. A
                // server on a custom port matches only a referrer on that same port. Servers that
                // fail to parse are passed over.
                if (Uri.TryCreate(server, UriKind.Absolute, out var uri)
                    && string.Equals(uri.Authority, origin.Authority, StringComparison.OrdinalIgnoreCase))
                {
                    return server;
                }
            }
        }

        return servers[0];
    }

    /// <summary>
    /// The server is HTML-encoded into the script src. Only the first selected item is handed on,
    /// and an empty selection leaves the page where it is. Fields that are undefined, null or empty
    /// are dropped, and each remaining value is URI-encoded.
    /// </summary>
    private static string Page(string server) => $$"""
        <!doctype html>
        <html>
        <head>
            <script src="{{WebUtility.HtmlEncode(server)}}/js/imanageApi.js"></script>
        </head>
        <body>
            <script>
                window.addEventListener("load", function () {
                    imanage.ready().then(function (context) {
                        var items = (context && context.selectedItems) || [];
                        if (items.length === 0) {
                            return;
                        }
                        var item = items[0];
                        var fields = {
                            id: item.id,
                            type: item.wstype || item.type,
                            name: item.name,
                            workspace: item.workspace_id,
                            workspaceName: item.workspace_name,
                            custom1: item.custom1,
                            custom2: item.custom2
                        };
                        var query = Object.keys(fields)
                            .filter(function (key) { return fields[key] !== undefined && fields[key] !== null && fields[key] !== ""; })
                            .map(function (key) { return "&" + key + "=" + encodeURIComponent(String(fields[key])); })
                            .join("");
                        window.location.href = {{JsonSerializer.Serialize("wellanor://new?source=imanage")}} + query;
                    });
                });
            </script>
        </body>
        </html>
        """;
}
