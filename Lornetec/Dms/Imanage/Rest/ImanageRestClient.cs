/*
 * Calls the iManage Work REST routes and turns their JSON answers into the records the callers
 * use. Every call passes through SendAsync. SendAsync builds the request with Request, lets
 * ThrowIfRefusedAsync turn any non-success status into an exception, and parses the body into a
 * JsonDocument. The ImanageResponse-style calls go through ResultAsync, which runs SendAsync and
 * converts those exceptions, and connection failures, into ImanageFailure values. The User
 * property is the only state the calls share; the account and library reads update it.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Lornetec.Dms.Imanage.Tools;

namespace Lornetec.Dms.Imanage.Rest;

/// <summary>
/// The iManage Work REST calls (routes under <c>{server}/api/v2</c>, token in the X-Auth-Token header).
/// Two styles: the calls taking (server, clientId, token, …) throw — UnauthorizedAccessException when the
/// token is turned away, ImanageRestException for any other refusal; the calls taking (token, server, …)
/// answer an <see cref="ImanageResponse{T}"/> instead.
/// </summary>
public sealed class ImanageRestClient
{
    /// <summary>
    /// Every request goes through this one client, so its Timeout bounds each call, downloads
    /// included.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// With no client given, one is made with a 100-second timeout.
    /// </summary>
    public ImanageRestClient() : this(new HttpClient { Timeout = TimeSpan.FromSeconds(100) })
    {
    }

    public ImanageRestClient(HttpClient http) => _http = http;

    /// <summary>The id of the account the last account read named.</summary>
    public string? User { get; private set; }

    public async Task<string> AccountIdAsync(string server, string clientId, string token, CancellationToken cancellationToken)
    {
        using JsonDocument answer = await SendAsync("user.read", HttpMethod.Get, server, "/user", token, null, null, cancellationToken).ConfigureAwait(false);
        // Records the account id in User and answers the same value.
        return User = answer.RootElement.GetProperty("data").GetProperty("id").GetString()!;
    }

    /// <summary>
    /// The same request as AccountIdAsync, so it also updates User.
    /// </summary>
    public Task<string> SignedInUserIdAsync(string server, string clientId, string token, CancellationToken cancellationToken) =>
        AccountIdAsync(server, clientId, token, cancellationToken);

    /// <summary>The libraries the account can reach, with the account the answer names (null where it names none).</summary>
    public async Task<(IReadOnlyList<LibraryInfo> Listed, string? Reach)> LibrariesAsync(string server, string clientId, string token, CancellationToken cancellationToken)
    {
        using JsonDocument answer = await SendAsync("libraries.list", HttpMethod.Get, server, "/libraries", token, null, null, cancellationToken).ConfigureAwait(false);
        // user_id is optional in the answer. Where it is absent, Reach is null, but User keeps the
        // value an earlier read gave it.
        string? user = answer.RootElement.TryGetProperty("user_id", out JsonElement id) ? id.GetString() : null;
        User = user ?? User;
        return (Libraries(answer.RootElement), user);
    }

    /// <summary>The id of the library named by id or database; null where the account can't see it.</summary>
    public async Task<string?> LibraryIdAsync(string server, string clientId, string token, string library, CancellationToken cancellationToken)
    {
        // Only a 404 means the library can't be seen. A 401 still throws
        // UnauthorizedAccessException, and any other refusal throws ImanageRestException.
        try
        {
            using JsonDocument answer = await SendAsync("library.read", HttpMethod.Get, server, "/libraries/" + Uri.EscapeDataString(library), token, null, null, cancellationToken).ConfigureAwait(false);
            return answer.RootElement.GetProperty("data").GetProperty("id").GetString();
        }
        catch (ImanageRestException ex) when (ex.Status == 404)
        {
            return null;
        }
    }

    /// <summary>Files a new document in the folder and answers its id ("LIB!number.version").</summary>
    public async Task<string> CreateDocumentAsync(string server, string clientId, string token, string library, string folderId, string fileName, string type, string author, byte[] docx, CancellationToken cancellationToken)
    {
        // The profile's name is the file name without its extension, so "Letter.docx" is filed as
        // "Letter"; the author goes under the field id ComplyReServices gives.
        string profile = JsonSerializer.Serialize(new Dictionary<string, string> { ["name"] = Path.GetFileNameWithoutExtension(fileName), ["type"] = type, [ComplyReServices.ProfileDescriptionId] = author });
        using JsonDocument answer = await SendAsync("document.file", HttpMethod.Post, server, $"/libraries/{Uri.EscapeDataString(library)}/folders/{Uri.EscapeDataString(folderId)}/documents", token, null, Upload(profile, fileName, docx), cancellationToken).ConfigureAwait(false);
        return answer.RootElement.GetProperty("data").GetProperty("id").GetString()!;
    }

    /// <summary>Files a new version of the document and answers the new version's id.</summary>
    public async Task<string> CreateVersionAsync(string server, string clientId, string token, string documentId, string fileName, string type, string application, byte[] docx, CancellationToken cancellationToken)
    {
        // A new version's profile carries only the type; the rest is left to the server.
        string profile = JsonSerializer.Serialize(new Dictionary<string, string> { ["type"] = type });
        using JsonDocument answer = await SendAsync("document.version", HttpMethod.Post, server, DocumentPath(documentId) + "/versions", token, application, Upload(profile, fileName, docx), cancellationToken).ConfigureAwait(false);
        return answer.RootElement.GetProperty("data").GetProperty("id").GetString()!;
    }

    /// <summary>
    /// The content of the document (the version the id names, else the latest). Past <paramref name="maximumBytes"/> it
    /// is refused; with <paramref name="trustLength"/> that is decided from the length the answer declares, before reading.
    /// </summary>
    public async Task<(byte[] Bytes, string Name)> DownloadDocumentAsync(string server, string clientId, string token, string documentId, string application, bool trustLength, long maximumBytes, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = Request(HttpMethod.Get, server, DocumentPath(documentId) + "/download", token, application, null);
        using HttpResponseMessage answer = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // ResponseHeadersRead hands back the answer once its headers arrive, so a refusal is
        // raised before any of the body is read.
        await ThrowIfRefusedAsync("document.download", answer, cancellationToken).ConfigureAwait(false);
        // A missing Content-Length makes the comparison false, so that case falls through to the
        // check after reading. For example, with a 10,000,000-byte limit, a declared length of
        // 12,000,000 throws 413 without reading the body.
        if (trustLength && answer.Content.Headers.ContentLength > maximumBytes)
        {
            throw new ImanageRestException($"The document is larger than {maximumBytes} bytes.", 413, null);
        }

        // The whole body is buffered in memory before the size is checked again. This catches
        // answers whose length was not trusted, was not declared, or was understated.
        byte[] bytes = await answer.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        if (bytes.LongLength > maximumBytes)
        {
            throw new ImanageRestException($"The document is larger than {maximumBytes} bytes.", 413, null);
        }

        // The name comes from Content-Disposition with surrounding quotes trimmed, so
        // "\"Memo.docx\"" gives Memo.docx; without that header the document id stands in as the
        // name.
        return (bytes, answer.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? documentId);
    }

    public async Task<bool> DocumentExistsAsync(string server, string clientId, string token, string documentId, string application, CancellationToken cancellationToken)
    {
        try
        {
            using JsonDocument answer = await SendAsync("document.read", HttpMethod.Get, server, DocumentPath(documentId), token, application, null, cancellationToken).ConfigureAwait(false);
            // The answer is disposed unread; a successful profile read is all that proves the
            // document exists.
            return true;
        }
        catch (ImanageRestException ex) when (ex.Status == 404)
        {
            // Only 404 means absent. A 401 or any other refusal still throws.
            return false;
        }
    }

    /// <summary>Deletes the document, giving the comment as the reason.</summary>
    public async Task MarkDeletedAsync(string server, string clientId, string token, string documentId, string comment, string application, CancellationToken cancellationToken)
    {
        // An empty comment sends no query string at all.
        string query = comment.Length > 0 ? "?comment=" + Uri.EscapeDataString(comment) : string.Empty;
        using JsonDocument _ = await SendAsync("document.delete", HttpMethod.Delete, server, DocumentPath(documentId) + query, token, application, null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ImanageSimplifiedDocument> GetDocumentAsync(string server, string clientId, string token, string documentId, string application, CancellationToken cancellationToken)
    {
        using JsonDocument answer = await SendAsync("document.read", HttpMethod.Get, server, DocumentPath(documentId), token, application, null, cancellationToken).ConfigureAwait(false);
        JsonElement d = answer.RootElement.GetProperty("data");
        // custom1 and custom2 are null when absent or not JSON strings, because Text reads only
        // strings.
        return new ImanageSimplifiedDocument(d.GetProperty("id").GetString()!, Text(d, "custom1"), Text(d, "custom2"));
    }

    /// <summary>The documents whose <paramref name="field"/> is <paramref name="value"/>, in the library given or the id's own.</summary>
    public async Task<IReadOnlyList<ComplyReDocument>> SearchDocumentsByIdAsync(string server, string clientId, string token, string field, string value, string? library, string application, CancellationToken cancellationToken)
    {
        // Without a library, the one the value's own prefix names is used: "LIB!123.2" searches
        // LIB, and a value with no '!' is used whole as the library.
        string lib = library ?? LibraryOf(value);
        using JsonDocument answer = await SendAsync("documents.search", HttpMethod.Get, server, $"/libraries/{Uri.EscapeDataString(lib)}/documents/search?{Uri.EscapeDataString(field)}={Uri.EscapeDataString(value)}", token, application, null, cancellationToken).ConfigureAwait(false);
        // Each hit keeps only its edit_date, which is default(DateTime) when the hit has none.
        return answer.RootElement.GetProperty("data").EnumerateArray()
            .Select(d => new ComplyReDocument(d.TryGetProperty("edit_date", out JsonElement e) ? e.GetDateTime() : default))
            .ToList();
    }

    /// <summary>Runs a workspace search (see <see cref="ComplyReServices"/>) in the library; the caller disposes the answer.</summary>
    public Task<JsonDocument> SearchAsync(string server, string clientId, string token, IReadOnlyDictionary<string, string> query, string library, CancellationToken cancellationToken) =>
        SendAsync("workspaces.search", HttpMethod.Get, server, $"/libraries/{Uri.EscapeDataString(library)}/workspaces/search" + Query(query), token, null, null, cancellationToken);

    public async Task<WorkspaceInfo> GetWorkspaceAsync(string server, string clientId, string token, string workspaceId, CancellationToken cancellationToken)
    {
        using JsonDocument answer = await SendAsync("workspace.read", HttpMethod.Get, server, $"/libraries/{Uri.EscapeDataString(LibraryOf(workspaceId))}/workspaces/{Uri.EscapeDataString(workspaceId)}", token, null, null, cancellationToken).ConfigureAwait(false);
        // The library is taken from the workspace id's prefix, so the caller passes only the id.
        return Workspace(answer.RootElement.GetProperty("data"));
    }

    /// <summary>The library the account's profile prefers; null where it names none or can't be read.</summary>
    public async Task<string?> GetPreferredLibraryAsync(string token, string server, CancellationToken cancellationToken)
    {
        // Every failure, including a turned-away token or an unreachable server, is read as "no
        // preferred library"; so is a profile whose preferred_library is missing or not a string.
        ImanageResponse<string?> read = await ResultAsync("user.read", HttpMethod.Get, server, "/user", token, null, root => Text(root.GetProperty("data"), "preferred_library"), cancellationToken).ConfigureAwait(false);
        return read is ImanageSuccess<string?> success ? success.Result : null;
    }

    public Task<ImanageResponse<WorkspaceInfo[]>> SearchWorkspacesAsync(string token, string server, string library, IReadOnlyDictionary<string, string> fields, int limit, int offset, CancellationToken cancellationToken)
    {
        // The caller's fields are copied, then limit and offset are set by indexer, which replaces
        // any limit or offset already among the fields. For example, limit 50 and offset 100 add
        // limit=50 and offset=100 to the query.
        Dictionary<string, string> query = new(fields, StringComparer.Ordinal)
        {
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
        };
        // The reader runs while the JsonDocument is still open, and ToArray copies every workspace
        // out before the document is disposed.
        return ResultAsync("workspaces.search", HttpMethod.Get, server, $"/libraries/{Uri.EscapeDataString(library)}/workspaces/search" + Query(query), token, null,
            root => root.GetProperty("data").EnumerateArray().Select(Workspace).ToArray(), cancellationToken);
    }

    /// <summary>A workspace's own children (its top-level folders).</summary>
    public Task<ImanageResponse<WorkspaceChildInfo[]>> GetWorkspaceChildrenAsync(string token, string server, string context, string containerId, CancellationToken cancellationToken) =>
        ResultAsync("workspace.children", HttpMethod.Get, server, $"/libraries/{Uri.EscapeDataString(context)}/workspaces/{Uri.EscapeDataString(containerId)}/children", token, null, Children, cancellationToken);

    /// <summary>A folder's subfolders.</summary>
    public Task<ImanageResponse<WorkspaceChildInfo[]>> GetFolderChildrenAsync(string token, string server, string context, string folderId, CancellationToken cancellationToken) =>
        ResultAsync("folder.children", HttpMethod.Get, server, $"/libraries/{Uri.EscapeDataString(context)}/folders/{Uri.EscapeDataString(folderId)}/children", token, null, Children, cancellationToken);

    /// <summary>A folder's own documents.</summary>
    public Task<ImanageResponse<WorkspaceChildInfo[]>> GetFolderDocumentsAsync(string token, string server, string context, string containerId, CancellationToken cancellationToken) =>
        ResultAsync("folder.documents", HttpMethod.Get, server, $"/libraries/{Uri.EscapeDataString(context)}/folders/{Uri.EscapeDataString(containerId)}/documents", token, null, Children, cancellationToken);

    /// <summary>Makes a folder at the top of the workspace.</summary>
    public Task<ImanageResponse<WorkspaceChildInfo>> CreateWorkspaceFolderAsync(string token, string server, string context, string workspaceId, string name, CancellationToken cancellationToken) =>
        ResultAsync("workspace.folder", HttpMethod.Post, server, $"/libraries/{Uri.EscapeDataString(context)}/workspaces/{Uri.EscapeDataString(workspaceId)}/folders", token,
            JsonContent(new Dictionary<string, string> { ["name"] = name }), root => Child(root.GetProperty("data")), cancellationToken);

    /// <summary>The library's document classes.</summary>
    public Task<ImanageResponse<DocumentClassInfo[]>> GetClassesAsync(string token, string server, string library, CancellationToken cancellationToken) =>
        ResultAsync("classes.list", HttpMethod.Get, server, $"/libraries/{Uri.EscapeDataString(library)}/classes", token, null, Classes, cancellationToken);

    /// <summary>A document class's subclasses.</summary>
    public Task<ImanageResponse<DocumentClassInfo[]>> GetSubclassesAsync(string token, string server, string library, string classId, CancellationToken cancellationToken) =>
        ResultAsync("subclasses.list", HttpMethod.Get, server, $"/libraries/{Uri.EscapeDataString(library)}/classes/{Uri.EscapeDataString(classId)}/subclasses", token, null, Classes, cancellationToken);

    /// <summary>The labels of the library's profile fields, by field name, in the language <paramref name="lcid"/> names.</summary>
    public Task<ImanageResponse<IReadOnlyDictionary<string, string>>> GetCaptionsAsync(string token, string server, string library, int lcid, CancellationToken cancellationToken) =>
        ResultAsync<IReadOnlyDictionary<string, string>>("captions.list", HttpMethod.Get, server, $"/libraries/{Uri.EscapeDataString(library)}/captions?locale={lcid.ToString(CultureInfo.InvariantCulture)}", token, null,
            root => root.GetProperty("data").EnumerateArray().ToDictionary(c => c.GetProperty("field").GetString()!, c => c.GetProperty("label").GetString()!, StringComparer.OrdinalIgnoreCase), cancellationToken);

    /// <summary>
    /// Defaults fill any missing field: description becomes empty, subclass_required becomes false,
    /// and required_fields becomes an empty list.
    /// </summary>
    private static DocumentClassInfo[] Classes(JsonElement root) => root.GetProperty("data").EnumerateArray().Select(c => new DocumentClassInfo(
        c.GetProperty("id").GetString()!, Text(c, "description") ?? string.Empty,
        c.TryGetProperty("subclass_required", out JsonElement r) && r.GetBoolean(),
        c.TryGetProperty("required_fields", out JsonElement f) ? f.EnumerateArray().Select(x => x.GetString()!).ToList() : [])).ToArray();

    /// <summary>
    /// The eighth argument is always null here. edit_date is read only when it is a JSON string;
    /// otherwise it is null.
    /// </summary>
    internal static WorkspaceInfo Workspace(JsonElement w) => new(
        w.GetProperty("id").GetString()!, w.GetProperty("name").GetString()!, Text(w, "description"), Text(w, "custom1"), Text(w, "custom2"),
        Text(w, "custom1_description"), Text(w, "custom2_description"), null,
        w.TryGetProperty("edit_date", out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetDateTimeOffset() : null);

    private static WorkspaceChildInfo[] Children(JsonElement root) => root.GetProperty("data").EnumerateArray().Select(Child).ToArray();

    /// <summary>
    /// wstype is upper-cased and defaults to DOCUMENT, so "folder" becomes FOLDER and an item
    /// without wstype counts as a document.
    /// </summary>
    private static WorkspaceChildInfo Child(JsonElement c) =>
        new(c.GetProperty("id").GetString()!, c.GetProperty("name").GetString()!, (Text(c, "wstype") ?? "document").ToUpperInvariant());

    /// <summary>
    /// database falls back to the library id when absent or not a string.
    /// </summary>
    private static IReadOnlyList<LibraryInfo> Libraries(JsonElement root) =>
        root.GetProperty("data").EnumerateArray().Select(l => new LibraryInfo(l.GetProperty("id").GetString()!, Text(l, "name") ?? string.Empty, Text(l, "database") ?? l.GetProperty("id").GetString()!)).ToList();

    /// <summary>
    /// Answers null both for a missing property and for one that is present but not a string, such
    /// as a number or JSON null.
    /// </summary>
    private static string? Text(JsonElement e, string name) => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // "LIB!123.2" and "LIB!F7" belong to library LIB.
    private static string LibraryOf(string id) => id.IndexOf('!', StringComparison.Ordinal) is > 0 and int bang ? id[..bang] : id;

    /// <summary>
    /// The document id is escaped whole, so it travels as one path segment after the library taken
    /// from its prefix.
    /// </summary>
    private static string DocumentPath(string documentId) => $"/libraries/{Uri.EscapeDataString(LibraryOf(documentId))}/documents/{Uri.EscapeDataString(documentId)}";

    /// <summary>
    /// An empty dictionary adds no '?', and every key and value is escaped.
    /// </summary>
    private static string Query(IReadOnlyDictionary<string, string> query) =>
        query.Count == 0 ? string.Empty : "?" + string.Join('&', query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

    private static StringContent JsonContent(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    private static MultipartFormDataContent Upload(string profileJson, string fileName, byte[] content)
    {
        ByteArrayContent file = new(content);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The multipart body has two parts: "profile" holds the JSON profile, and "file" holds the
        // raw bytes under the given file name.
        return new MultipartFormDataContent { { new StringContent(profileJson, Encoding.UTF8, "application/json"), "profile" }, { file, "file", fileName } };
    }

    private static HttpRequestMessage Request(HttpMethod method, string server, string path, string token, string? application, HttpContent? content)
    {
        // The trailing slash is trimmed before "/api/v2" and the path are appended, so a server
        // given with a slash does not produce "//api".
        HttpRequestMessage request = new(method, server.TrimEnd('/') + "/api/v2" + path) { Content = content };
        request.Headers.Add("X-Auth-Token", token);
        if (application is { Length: > 0 })
        {
            // The application header is sent only when non-empty; TryAddWithoutValidation adds the
            // value without the header parser checking it.
            request.Headers.TryAddWithoutValidation("X-Application", application);
        }

        return request;
    }

    /// <summary>
    /// Disposing the request also disposes any content passed in, so upload content must not be
    /// reused after this call.
    /// </summary>
    private async Task<JsonDocument> SendAsync(string operation, HttpMethod method, string server, string path, string token, string? application, HttpContent? content, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = Request(method, server, path, token, application, content);
        using HttpResponseMessage answer = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await ThrowIfRefusedAsync(operation, answer, cancellationToken).ConfigureAwait(false);
        string body = await answer.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // An empty body parses as "{}", so calls whose answer has no body, such as a delete, still
        // succeed. The caller owns and disposes the returned document.
        return JsonDocument.Parse(body.Length == 0 ? "{}" : body);
    }

    /// <summary>
    /// Every call made this way sends no X-Application header.
    /// </summary>
    private async Task<ImanageResponse<T>> ResultAsync<T>(string operation, HttpMethod method, string server, string path, string token, HttpContent? content, Func<JsonElement, T> read, CancellationToken cancellationToken)
    {
        try
        {
            using JsonDocument answer = await SendAsync(operation, method, server, path, token, null, content, cancellationToken).ConfigureAwait(false);
            // read runs while the document is still open, so it must copy out everything it needs
            // rather than keep JsonElements.
            return new ImanageSuccess<T>(read(answer.RootElement));
        }
        catch (UnauthorizedAccessException ex)
        {
            // ThrowIfRefusedAsync raises this exception only for a 401, so the status is restored
            // here as 401.
            return new ImanageFailure<T>(operation, 401, null, ex.Message);
        }
        catch (ImanageRestException ex)
        {
            return new ImanageFailure<T>(operation, ex.Status, ex.Code, ex.Message);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null)
        {
            // An HttpRequestException without a status means the server was not reached. Other
            // exceptions, such as cancellation, a timeout, or a missing property inside read, are
            // not caught here and pass to the caller.
            return new ImanageFailure<T>(operation, null, null, ex.Message, isConnectionFailure: true);
        }
    }

    private static async Task ThrowIfRefusedAsync(string operation, HttpResponseMessage answer, CancellationToken cancellationToken)
    {
        if (answer.IsSuccessStatusCode)
        {
            return;
        }

        // The body is read only on refusal, to find the error details.
        string body = await answer.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        string? code = null;
        // The fallback message names the operation and status, for example "document.read: HTTP
        // 403".
        string message = $"{operation}: HTTP {(int)answer.StatusCode}";
        try
        {
            using JsonDocument error = JsonDocument.Parse(body);
            if (error.RootElement.TryGetProperty("error", out JsonElement e))
            {
                code = Text(e, "code");
                // Only an "error" object in the answer supplies the code and message; a missing
                // message keeps the fallback.
                message = Text(e, "message") ?? message;
            }
        }
        catch (JsonException)
        {
            // Not JSON: the status alone says what happened.
        }

        if (answer.StatusCode == HttpStatusCode.Unauthorized)
        {
            // A 401 becomes UnauthorizedAccessException and carries no error code, so callers can
            // catch a turned-away token apart from other refusals.
            throw new UnauthorizedAccessException(message);
        }

        // Every other non-success status, 404 included, carries both its status and iManage's
        // error code.
        throw new ImanageRestException(message, (int)answer.StatusCode, code);
    }
}
