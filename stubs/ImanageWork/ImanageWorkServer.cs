// Stand-in for an iManage Work server (Imanage's document management service), which can't be had here:
// a loopback HTTP service answering just the REST calls WellaNor's iManage client (Lornetec.Dms.Imanage.Rest)
// makes, routes under /api/v2 and the OAuth routes under /auth/oauth2, storing, listing and versioning what it
// is sent in an ImanageWorkStore in memory. Runs and tests point the firm's iManage connection at its address.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Stubs.ImanageWork;

public static class ImanageWorkServer
{
    /// <summary>Starts the service on 127.0.0.1 (port 0: a free one); the address is in app.Urls.</summary>
    public static async Task<WebApplication> StartAsync(ImanageWorkStore store, int port = 0)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        WebApplication app = builder.Build();
        Map(app, store);
        await app.StartAsync().ConfigureAwait(false);
        return app;
    }

    public static async Task Main(string[] args)
    {
        // Usage: ImanageWork [port] [user] [library,...] — one user who can see the libraries named.
        ImanageWorkStore store = new();
        string user = args.Length > 1 ? args[1] : "demo";
        string[] libraries = (args.Length > 2 ? args[2] : "ACTIVE").Split(',');
        foreach (string library in libraries) { store.AddLibrary(library); }
        store.AddUser(user, user, libraries);
        WebApplication app = await StartAsync(store, args.Length > 0 ? int.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 0);
        Console.WriteLine("iManage Work stand-in on " + string.Join(", ", app.Urls));
        await app.WaitForShutdownAsync();
    }

    private static void Map(WebApplication app, ImanageWorkStore store)
    {
        // Any username the store knows gets a code straight away, with no password or sign-in
        // page, unlike a real iManage server, which makes the user sign in before it issues an
        // authorization code.
        app.MapGet("/auth/oauth2/authorize", (string redirect_uri, string? username) =>
            store.IssueCode(username ?? string.Empty) is { } code
                ? Results.Redirect(redirect_uri + (redirect_uri.Contains('?') ? "&" : "?") + "code=" + code)
                : Error(400, "invalid_user", "No such user."));

        app.MapPost("/auth/oauth2/token", async (HttpRequest request) =>
        {
            IFormCollection form = await request.ReadFormAsync();
            string grant = form["grant_type"].ToString();
            var issued = store.Redeem(grant, grant == "refresh_token" ? form["refresh_token"].ToString() : form["code"].ToString());
            return issued is { } t
                ? Results.Json(new { access_token = t.Access, refresh_token = t.Refresh, expires_in = t.ExpiresIn, token_type = "bearer" })
                : Results.Json(new { error = "invalid_grant" }, statusCode: 400);
        });

        RouteGroupBuilder api = app.MapGroup("/api/v2");
        api.AddEndpointFilter(async (context, next) =>
        {
            ImanageWorkStore.User? user = store.UserOf(context.HttpContext.Request.Headers["X-Auth-Token"].FirstOrDefault());
            if (user is null) { return Error(401, "invalid_token", "The token is missing, unknown or expired."); }
            context.HttpContext.Items["user"] = user;
            string? library = context.HttpContext.Request.RouteValues["lib"] as string;
            if (library is not null && !store.CanSee(user, library)) { return Error(403, "FORBIDDEN", $"{user.Id} has no access to library {library}."); }
            return await next(context);
        });

        api.MapGet("/user", (HttpContext c) => Data(new { id = Who(c).Id, full_name = Who(c).FullName, preferred_library = store.LibrariesOf(Who(c)).FirstOrDefault() }));
        api.MapGet("/libraries", (HttpContext c) => Results.Json(new { data = store.LibrariesOf(Who(c)).Select(Library), user_id = Who(c).Id }));
        api.MapGet("/libraries/{lib}", (string lib) => Data(Library(lib)));

        api.MapGet("/libraries/{lib}/classes", (string lib) => Data(Classes(store, lib, null)));
        api.MapGet("/libraries/{lib}/classes/{id}/subclasses", (string lib, string id) => Data(Classes(store, lib, id)));
        api.MapGet("/libraries/{lib}/captions", (string lib) => Data(store.Captions(lib).Select(c => new { field = c.Key, label = c.Value })));

        api.MapGet("/libraries/{lib}/workspaces/search", (string lib, string? anywhere, string? custom1, string? custom2, string? name, string? edit_date_from, int? limit, int? offset) =>
        {
            DateTimeOffset? since = edit_date_from is null ? null : DateTimeOffset.Parse(edit_date_from, System.Globalization.CultureInfo.InvariantCulture);
            bool Has(string? value, string? wanted) => wanted is null || string.Equals(value, wanted, StringComparison.OrdinalIgnoreCase);
            bool Anywhere(ImanageWorkStore.Workspace w) => anywhere is null || anywhere.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .All(word => new[] { w.Name, w.Custom1, w.Custom2 }.Any(f => f?.Contains(word, StringComparison.OrdinalIgnoreCase) == true));
            return Data(store.Workspaces(lib, w => Anywhere(w) && Has(w.Custom1, custom1) && Has(w.Custom2, custom2) && Has(w.Name, name) && (since is null || w.EditDate >= since), offset ?? 0, limit ?? 500).Select(Workspace));
        });
        api.MapGet("/libraries/{lib}/workspaces/{id}", (string lib, string id) => store.WorkspaceOf(lib, id) is { } w ? Data(Workspace(w)) : NotFound(id));
        api.MapGet("/libraries/{lib}/workspaces/{id}/children", (string lib, string id) => Children(store, lib, id));
        api.MapGet("/libraries/{lib}/folders/{id}/children", (string lib, string id) => Children(store, lib, id));
        api.MapPost("/libraries/{lib}/workspaces/{id}/folders", async (string lib, string id, HttpRequest request) =>
        {
            if (!store.ContainerExists(lib, id)) { return NotFound(id); }
            using JsonDocument body = await JsonDocument.ParseAsync(request.Body);
            ImanageWorkStore.Folder f = store.AddFolder(lib, id, body.RootElement.GetProperty("name").GetString()!);
            return Results.Json(new { data = new { id = f.Id, name = f.Name, wstype = "folder" } }, statusCode: 201);
        });
        api.MapGet("/libraries/{lib}/folders/{id}/documents", (string lib, string id) =>
            store.ContainerExists(lib, id) ? Data(store.DocumentsIn(lib, id).Select(d => new { id = d.Id(d.Versions.Count), name = d.Name, wstype = "document" })) : NotFound(id));

        api.MapPost("/libraries/{lib}/folders/{id}/documents", async (string lib, string id, HttpRequest request) =>
        {
            if (!store.ContainerExists(lib, id)) { return NotFound(id); }
            (Dictionary<string, string> profile, byte[] content) = await UploadAsync(request);
            ImanageWorkStore.Document d = store.File(lib, id, profile.GetValueOrDefault("name", "document"), profile.GetValueOrDefault("type"), profile.GetValueOrDefault("author"), content);
            return Results.Json(new { data = Document(d, 1) }, statusCode: 201);
        });
        api.MapPost("/libraries/{lib}/documents/{docId}/versions", async (string lib, string docId, HttpRequest request) =>
        {
            if (store.Find(lib, docId).Document is not { } d) { return NotFound(docId); }
            (_, byte[] content) = await UploadAsync(request);
            return Results.Json(new { data = Document(d, store.AddVersion(d, content)) }, statusCode: 201);
        });
        api.MapGet("/libraries/{lib}/documents/search", (string lib, string id) =>
            Data(store.Find(lib, id).Document is { } d ? new[] { Document(d, d.Versions.Count) } : []));
        api.MapGet("/libraries/{lib}/documents/{docId}", (string lib, string docId) =>
            store.Find(lib, docId) is ({ } d, int v) && v <= d.Versions.Count ? Data(Document(d, v == 0 ? d.Versions.Count : v)) : NotFound(docId));
        api.MapGet("/libraries/{lib}/documents/{docId}/download", (string lib, string docId) =>
            store.Find(lib, docId) is ({ } d, int v) && v <= d.Versions.Count
                ? Results.File(d.Versions[(v == 0 ? d.Versions.Count : v) - 1], "application/octet-stream", d.Name + ".docx")
                : NotFound(docId));
        api.MapDelete("/libraries/{lib}/documents/{docId}", (string lib, string docId) =>
        {
            if (store.Find(lib, docId).Document is not { } d) { return NotFound(docId); }
            store.Delete(d);
            return Results.NoContent();
        });
    }

    private static ImanageWorkStore.User Who(HttpContext c) => (ImanageWorkStore.User)c.Items["user"]!;

    private static IEnumerable<object> Classes(ImanageWorkStore store, string lib, string? parent) =>
        store.Classes(lib, parent).Select(c => new { id = c.Class.Id, description = c.Class.Description, subclass_required = c.HasSubclasses, required_fields = c.Class.RequiredFields });

    private static IResult Children(ImanageWorkStore store, string lib, string id) =>
        store.ContainerExists(lib, id) ? Data(store.FoldersIn(lib, id).Select(f => new { id = f.Id, name = f.Name, wstype = "folder" })) : NotFound(id);

    private static async Task<(Dictionary<string, string> Profile, byte[] Content)> UploadAsync(HttpRequest request)
    {
        IFormCollection form = await request.ReadFormAsync();
        Dictionary<string, string> profile = JsonSerializer.Deserialize<Dictionary<string, string>>(form["profile"].ToString() is { Length: > 0 } p ? p : "{}")!;
        using MemoryStream content = new();
        if (form.Files["file"] is { } file) { await file.CopyToAsync(content); }
        return (profile, content.ToArray());
    }

    private static object Library(string id) => new { id, name = id, database = id };

    private static object Workspace(ImanageWorkStore.Workspace w) =>
        new { id = w.Id, name = w.Name, custom1 = w.Custom1, custom2 = w.Custom2, edit_date = w.EditDate.ToString("o") };

    private static object Document(ImanageWorkStore.Document d, int version) => new
    {
        id = d.Id(version), name = d.Name, type = d.Type, author = d.Author, version,
        edit_date = d.EditDate.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss"),
    };

    private static IResult Data(object data) => Results.Json(new { data });

    private static IResult NotFound(string id) => Error(404, "NOT_FOUND", id + " was not found.");

    private static IResult Error(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);
}
