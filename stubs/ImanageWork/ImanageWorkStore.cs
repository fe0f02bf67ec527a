// Stand-in for an iManage Work server's content store (libraries, workspaces, folders, documents and their
// versions, users and OAuth tokens), held in memory. Not iManage's code: only what WellaNor's client calls.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Stubs.ImanageWork;

public sealed class ImanageWorkStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Library> _libraries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _codes = new();
    private readonly ConcurrentDictionary<string, string> _refresh = new();
    private readonly ConcurrentDictionary<string, (string User, DateTimeOffset Until)> _access = new();

    public sealed record User(string Id, string FullName, List<string> Libraries);
    public sealed record Workspace(string Id, string Name, string? Custom1, string? Custom2, DateTimeOffset EditDate);
    public sealed record Folder(string Id, string Name, string Parent);
    public sealed record DocumentClass(string Id, string Description, string? Parent, IReadOnlyList<string> RequiredFields);
    public sealed class Document
    {
        public required string Library { get; init; }
        public required int Number { get; init; }
        public required string Folder { get; init; }
        public required string Name { get; set; }
        public string? Type { get; set; }
        public string? Author { get; set; }
        public List<byte[]> Versions { get; } = new();
        public DateTimeOffset EditDate { get; set; }
        public string Id(int version) => $"{Library}!{Number}.{version}";
    }

    private sealed class Library(string id)
    {
        public string Id { get; } = id;
        public int Next;
        public List<Workspace> Workspaces { get; } = new();
        public List<Folder> Folders { get; } = new();
        public Dictionary<int, Document> Documents { get; } = new();
        public List<DocumentClass> Classes { get; } = new();
        public Dictionary<string, string> Captions { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public TimeSpan AccessLifetime { get; set; } = TimeSpan.FromMinutes(30);

    public void AddLibrary(string id) { lock (_gate) { _libraries.TryAdd(id, new Library(id)); } }

    public void AddUser(string id, string fullName, params string[] libraries) { lock (_gate) { _users[id] = new User(id, fullName, libraries.ToList()); } }

    public string AddWorkspace(string library, string name, string? custom1 = null, string? custom2 = null)
    {
        lock (_gate)
        {
            Library lib = _libraries[library];
            Workspace w = new($"{lib.Id}!W{++lib.Next}", name, custom1, custom2, DateTimeOffset.UtcNow);
            lib.Workspaces.Add(w);
            return w.Id;
        }
    }

    /// <summary>A document class, or with <paramref name="parent"/> a subclass of one.</summary>
    public void AddClass(string library, string id, string description, string? parent = null, params string[] requiredFields)
    {
        lock (_gate) { _libraries[library].Classes.Add(new DocumentClass(id, description, parent, requiredFields)); }
    }

    /// <summary>The classes under <paramref name="parent"/> (null: the top-level ones), each with whether it has subclasses.</summary>
    public IReadOnlyList<(DocumentClass Class, bool HasSubclasses)> Classes(string library, string? parent)
    {
        lock (_gate)
        {
            List<DocumentClass> all = _libraries[library].Classes;
            return all.Where(c => c.Parent == parent).Select(c => (c, all.Any(s => s.Parent == c.Id))).ToList();
        }
    }

    public IReadOnlyDictionary<string, string> Captions(string library) { lock (_gate) { return new Dictionary<string, string>(_libraries[library].Captions); } }

    // OAuth: a code for a user who signed in, tokens for a code or a refresh token, a user for an access token.
    public string? IssueCode(string user) { lock (_gate) { if (!_users.ContainsKey(user)) { return null; } } return Remember(_codes, user); }

    /// <summary>
    /// Only the grant type and the code or refresh token are checked, and no client id or secret is
    /// asked for, unlike an OAuth token endpoint such as iManage's, which also authenticates the
    /// client.
    /// </summary>
    public (string Access, string Refresh, int ExpiresIn)? Redeem(string grant, string value)
    {
        ConcurrentDictionary<string, string> from = grant == "authorization_code" ? _codes : _refresh;
        if (grant is not ("authorization_code" or "refresh_token") || !from.TryRemove(value, out string? user)) { return null; }
        string access = NewToken();
        _access[access] = (user, DateTimeOffset.UtcNow + AccessLifetime);
        return (access, Remember(_refresh, user), (int)AccessLifetime.TotalSeconds);
    }

    public User? UserOf(string? accessToken)
    {
        if (accessToken is null || !_access.TryGetValue(accessToken, out var held) || held.Until <= DateTimeOffset.UtcNow) { return null; }
        lock (_gate) { return _users.GetValueOrDefault(held.User); }
    }

    public IReadOnlyList<string> LibrariesOf(User user) { lock (_gate) { return user.Libraries.Where(_libraries.ContainsKey).ToList(); } }

    public bool CanSee(User user, string library) { lock (_gate) { return _libraries.ContainsKey(library) && user.Libraries.Contains(library, StringComparer.OrdinalIgnoreCase); } }

    public IReadOnlyList<Workspace> Workspaces(string library, Func<Workspace, bool> match, int offset, int limit)
    {
        lock (_gate) { return _libraries[library].Workspaces.Where(match).Skip(offset).Take(limit).ToList(); }
    }

    public Workspace? WorkspaceOf(string library, string id) { lock (_gate) { return _libraries[library].Workspaces.FirstOrDefault(w => w.Id == id); } }

    public IReadOnlyList<Folder> FoldersIn(string library, string parent) { lock (_gate) { return _libraries[library].Folders.Where(f => f.Parent == parent).ToList(); } }

    public bool ContainerExists(string library, string id)
    {
        lock (_gate) { Library lib = _libraries[library]; return lib.Workspaces.Any(w => w.Id == id) || lib.Folders.Any(f => f.Id == id); }
    }

    public Folder AddFolder(string library, string parent, string name)
    {
        lock (_gate)
        {
            Library lib = _libraries[library];
            Folder f = new($"{lib.Id}!F{++lib.Next}", name, parent);
            lib.Folders.Add(f);
            return f;
        }
    }

    public IReadOnlyList<Document> DocumentsIn(string library, string folder) { lock (_gate) { return _libraries[library].Documents.Values.Where(d => d.Folder == folder).ToList(); } }

    public Document File(string library, string folder, string name, string? type, string? author, byte[] content)
    {
        lock (_gate)
        {
            Library lib = _libraries[library];
            Document d = new() { Library = lib.Id, Number = ++lib.Next, Folder = folder, Name = name, Type = type, Author = author, EditDate = DateTimeOffset.UtcNow };
            d.Versions.Add(content);
            lib.Documents[d.Number] = d;
            return d;
        }
    }

    /// <summary>The document an id "LIB!number[.version]" names, with the version it names (0: none named).</summary>
    public (Document? Document, int Version) Find(string library, string id)
    {
        int bang = id.IndexOf('!');
        string[] parts = id[(bang + 1)..].Split('.');
        if (!int.TryParse(parts[0], out int number)) { return (null, 0); }
        int version = parts.Length > 1 && int.TryParse(parts[1], out int v) ? v : 0;
        lock (_gate) { return (_libraries[library].Documents.GetValueOrDefault(number), version); }
    }

    public int AddVersion(Document document, byte[] content)
    {
        lock (_gate) { document.Versions.Add(content); document.EditDate = DateTimeOffset.UtcNow; return document.Versions.Count; }
    }

    public void Delete(Document document) { lock (_gate) { _libraries[document.Library].Documents.Remove(document.Number); } }

    private static string Remember(ConcurrentDictionary<string, string> into, string user) { string t = NewToken(); into[t] = user; return t; }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
