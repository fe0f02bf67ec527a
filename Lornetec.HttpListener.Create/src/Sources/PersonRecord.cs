using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Sources;

// One person in the firm directory: an id (the firm's own id for that person)
// and logins - the work logins for the same person, possibly more than one.
public sealed record PersonRecord
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Initials { get; init; } = string.Empty;
    public string Office { get; init; } = string.Empty;
    public string Department { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string ManagerId { get; init; } = string.Empty;
    public IReadOnlyList<string> WorksFor { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Logins { get; init; } = Array.Empty<string>();
    // the admission held, for display only
    public string Admission { get; init; } = string.Empty;
}

// The firm directory file: its people, the default user and the office-to-entity map.
public sealed class DirectoryFile
{
    public string? DefaultUserId { get; init; }
    public IReadOnlyList<PersonRecord> People { get; init; } = Array.Empty<PersonRecord>();

    // Office name to the entity that office sits in. An office missing here
    // is its own entity.
    public IReadOnlyDictionary<string, string> Entities { get; init; } = new Dictionary<string, string>();
}

// What the app asks of its firm directory.
public interface IFirmDirectory
{
    // where the directory comes from, for display
    string Label { get; }

    PersonRecord? CurrentUser();

    PersonRecord? Find(string id);

    // everyone the directory names; empty by default
    IReadOnlyList<PersonRecord> People() => Array.Empty<PersonRecord>();

    // the legal entity an office is work for - see DirectoryFile.Entities.
    // Default, when the firm says nothing of it: the office is its own
    // entity.
    string EntityFor(string office);
}

// The authors file: per login, the title, office, phone and admission that
// are overlaid onto the directory's people.
public sealed class AuthorFile
{
    public IReadOnlyList<AuthorEntry> People { get; init; } = Array.Empty<AuthorEntry>();
}

public sealed class AuthorEntry
{
    public required string Login { get; init; }
    public string? Title { get; init; }
    public string? Office { get; init; }
    public string? Phone { get; init; }

    // see PersonRecord.Admission
    public string? Admission { get; init; }
}

// The firm directory read from a JSON file, with an optional authors file overlaid.
public sealed class FileFirmDirectory : IFirmDirectory
{
    private readonly string _path;
    private readonly string? _authorsPath;

    // the directory and its lookups by id and login, built from the two files
    private readonly FileSnapshot<Indexed> _directory;

    public FileFirmDirectory(string path, string label, string? authorsPath = null)
    {
        _path = path;
        _authorsPath = authorsPath;
        Label = label;
        // The snapshot is tied to both paths and builds its lookups from the overlaid result of
        // Load.
        _directory = new FileSnapshot<Indexed>(() => new Indexed(Load()), path, authorsPath);
    }

    public string Label { get; }

    public PersonRecord? CurrentUser()
    {
        var directory = _directory.Value;
        var people = directory.File.People;
        // Order of preference: the OS account name matched to a login ignoring case, then the
        // default user id, then the first person listed.
        return directory.ByLogin.GetValueOrDefault(Environment.UserName)
            ?? Find(directory, directory.File.DefaultUserId)
            ?? people.FirstOrDefault();
    }

    public PersonRecord? Find(string id) => Find(_directory.Value, id);

    public IReadOnlyList<PersonRecord> People() => _directory.Value.File.People;

    // a missing entry means the office is its own entity
    public string EntityFor(string office) =>
        _directory.Value.File.Entities.TryGetValue(office, out var entity) ? entity : office;

    // an id finds the person it names; no id finds the first person without one
    private static PersonRecord? Find(Indexed directory, string? id) => id is null
        ? directory.File.People.FirstOrDefault(person => person.Id is null)
        : directory.ById.GetValueOrDefault(id);

    private DirectoryFile Load()
    {
        // A missing file, or one holding JSON null, gives an empty directory; malformed JSON here
        // is not caught and throws.
        var file = File.Exists(_path)
            ? System.Text.Json.JsonSerializer.Deserialize<DirectoryFile>(AtomicFile.ReadAllText(_path), CreateJson.Options) ?? new DirectoryFile()
            : new DirectoryFile();

        // without authors the directory stands as read
        var authors = LoadAuthors();
        if (authors.Count == 0) return file;

        return new DirectoryFile
        {
            DefaultUserId = file.DefaultUserId,
            Entities = file.Entities,
            People = [.. file.People.Select(person => Overlay(person, authors))],
        };
    }

    // the first of the person's logins the authors file names overlays
    // title, office, phone and admission
    private static PersonRecord Overlay(PersonRecord person, IReadOnlyDictionary<string, AuthorEntry> authors)
    {
        // Logins are tried in the person's order and the first one with an entry wins; the lookup
        // ignores case.
        var authorship = person.Logins.Select(login => authors.GetValueOrDefault(login)).FirstOrDefault(found => found is not null);
        return authorship is null ? person : person with
        {
            Title = Either(authorship.Title, person.Title),
            Office = Either(authorship.Office, person.Office),
            Phone = Either(authorship.Phone, person.Phone),
            Admission = Either(authorship.Admission, person.Admission),
        };
    }

    // the authors file's value where it has one, the directory's otherwise
    private static string Either(string? firm, string held) => string.IsNullOrWhiteSpace(firm) ? held : firm.Trim();

    private Dictionary<string, AuthorEntry> LoadAuthors()
    {
        // No authors path, or no file at it, leaves the directory as read.
        if (_authorsPath is null || !File.Exists(_authorsPath)) return new Dictionary<string, AuthorEntry>();
        try
        {
            // Entries without a login are dropped; logins that differ only in case keep the first
            // entry.
            return (System.Text.Json.JsonSerializer.Deserialize<AuthorFile>(AtomicFile.ReadAllText(_authorsPath), CreateJson.Options) ?? new AuthorFile())
                .People?.Where(entry => entry?.Login is not null)
                .GroupBy(entry => entry.Login, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, AuthorEntry>();
        }
        catch (System.Text.Json.JsonException) { return new Dictionary<string, AuthorEntry>(); }
    }

    private sealed class Indexed
    {
        public Indexed(DirectoryFile file)
        {
            File = file;
            foreach (var person in file.People)
            {
                // Ids match exactly and the first person with an id keeps it; a login shared by
                // two people finds the first of them.
                if (person.Id is not null) ById.TryAdd(person.Id, person);
                foreach (var login in person.Logins ?? Array.Empty<string>())
                    if (login is not null) ByLogin.TryAdd(login, person);
            }
        }

        public DirectoryFile File { get; }
        public Dictionary<string, PersonRecord> ById { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, PersonRecord> ByLogin { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
