namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// The firm's template libraries as one: the primary library first, every other one addressed
/// through <see cref="TemplateKey"/> by the library's key after an <c>@</c>. Lookups through the
/// catalogue itself go to the primary library's scope.
/// </summary>
public sealed class TemplateCatalogue : ITemplateLibrary
{
    /// <summary>
    /// Replaced whole in Set. Readers take no lock and see either the old list or the new one.
    /// </summary>
    IReadOnlyList<Member> _members;
    /// <summary>
    /// Serialises Set calls, so two swaps cannot both diff against the same old list.
    /// </summary>
    readonly System.Threading.Lock _lock = new();

    public TemplateCatalogue(IEnumerable<TemplateCatalogue.Member> members)
    {
        // Copied into a fresh list so Checked can index and count it, and later changes to the
        // source don't reach the catalogue.
        _members = Checked([.. members]);

        foreach (var library in _members)
        {
            // A change in any library is reported as the catalogue's own Changed.
            library.Templates.Changed += Raise;
        }
    }

    /// <summary>
    /// An existing catalogue is returned as it is. Any other library is wrapped as the sole,
    /// primary member.
    /// </summary>
    public static TemplateCatalogue Of(ITemplateLibrary templates) => templates as TemplateCatalogue
        ?? new TemplateCatalogue([new Member(new LibraryEntry("primary", templates.Root, null, null, true, null), templates)]);

    public IReadOnlyList<Member> Members => _members;

    /// <summary>
    /// Checked guarantees at least one member and that the first one is the primary.
    /// </summary>
    public Member Primary => _members[0];

    public bool Several => _members.Count > 1;

    /// <summary>
    /// Swaps the library set: a library that goes stops reporting changes, one that arrives joins.
    /// The caller builds the members — this only swaps.
    /// </summary>
    public void Set(IReadOnlyList<Member> members)
    {
        using (_lock.EnterScope())
        {
            var next = Checked(members);

            // Members are matched by their Templates instance, not by entry. A library that stays,
            // even under a new entry, keeps its single subscription.
            foreach (var member in _members.Where(member => !next.Any(kept => (kept.Templates == member.Templates))))
            {
                member.Templates.Changed -= Raise;
            }

            // Only newcomers subscribe. A second handler on a held library would raise each of its
            // changes twice.
            foreach (var member in next.Where(member => !_members.Any(kept => (kept.Templates == member.Templates))))
            {
                member.Templates.Changed += Raise;
            }

            _members = next;
        }

        // Raised once after every swap, outside the lock, even when the set did not change.
        Raise();
    }

    static IReadOnlyList<Member> Checked(IReadOnlyList<Member> members)
    {
        // Rejects an empty list, a first member that isn't primary, and any second primary.
        if (members.Count == 0 || !members[0].Primary || members.Skip(1).Any(member => member.Primary))
        {
            throw new ArgumentException("A catalogue has one primary library, first.", nameof(members));
        }

        // Keys compare ordinally, so keys that differ only in case count as distinct.
        if (members.Select(member => member.Key).Distinct(StringComparer.Ordinal).Count() != members.Count)
        {
            throw new ArgumentException("Two libraries share a key.", nameof(members));
        }

        return members;
    }

    /// <summary>
    /// The member with the given key; the primary one where the key is absent or "primary".
    /// </summary>
    public Member? ByKey(string key) =>
        key switch { null or "primary" => Primary, _ => _members.FirstOrDefault(member => member.Key == key) };

    /// <summary>
    /// Where a template belongs — the library it answers from — or the primary one where its
    /// library is none this catalogue holds.
    /// </summary>
    public Member MemberOf(Template template) => ByKey(template.Library) ?? Primary;

    /// <summary>
    /// The scope of the library a template belongs to.
    /// </summary>
    public ITemplateLibrary ScopeOf(Template template) => In(MemberOf(template));

    /// <summary>
    /// The catalogue narrowed to one member: the library itself where it is the primary and only
    /// one, else a scope over it.
    /// </summary>
    public ITemplateLibrary In(Member member, bool clauses = false) =>
        member.Primary && !Several ? member.Templates : new Scope(this, member, clauses);

    /// <summary>
    /// The member a document belongs to, by the library id it was written for: the primary where
    /// the document names none, and none where it names a library this catalogue doesn't hold —
    /// unless the primary's own id is still unknown.
    /// </summary>
    public Member? ForDocument(string libraryId)
    {
        // A null, empty or whitespace id means the document names no library.
        if (string.IsNullOrWhiteSpace(libraryId))
        {
            return this.Primary;
        }

        // Member ids are GUIDs, so an id that doesn't parse can match no member.
        if (!Guid.TryParse(libraryId, out var id))
        {
            return null;
        }

        // While the primary's id is still unknown (not yet read, and no parsable entry id), an
        // unmatched GUID falls back to the primary instead of to none.
        return _members.FirstOrDefault(member => member.LibraryId == id) is { } mine
            ? mine
            : this.Primary.LibraryId is null ? this.Primary : null;
    }

    /// <summary>
    /// A template's key within the catalogue: bare for the primary library, keyed for every other.
    /// </summary>
    public static string KeyIn(Member member, string id) => TemplateKey.Of(id, member.Primary ? null : member.Key);

    /// <summary>
    /// What a library is called: a held member's name, else the listed library's name or id.
    /// Null where neither names it.
    /// </summary>
    public string? NameOfLibrary(string? libraryId, IReadOnlyList<FirmLibrary> listed)
    {
        // Guid.TryParse returns false for null, so a null id names nothing.
        if (!Guid.TryParse(libraryId, out var id))
        {
            return null;
        }

        // A held library wins over the listed ones, and its name follows Member.Name's fallbacks.
        if (_members.FirstOrDefault(member => member.LibraryId == id) is { } held)
        {
            return held.Name;
        }

        // Listed ids that aren't GUIDs are skipped. Only a null name falls back to the id; an
        // empty name is returned as it is.
        return listed.FirstOrDefault(library => Guid.TryParse(library.LibraryId, out var parsed) && parsed == id)
            is { } foreign
                ? foreign.Name ?? foreign.Id
                : null;
    }

    /// <summary>
    /// The key a cited template goes by, in the library the document was written for; null where
    /// that library is none this catalogue holds.
    /// </summary>
    public string? KeyFor(string? libraryId, string templateId)
    {
        // A null or blank id goes to the primary, whose keys are the bare template id.
        var member = ForDocument(libraryId);

        return member is null ? null : KeyIn(member, templateId);
    }

    /// <summary>
    /// The key a document refers to a template by: the bare id where the template belongs to the
    /// library asked of, and the template's own library-scoped key where it doesn't.
    /// </summary>
    public string Relative(Template template, Member scope)
    {
        // A template whose library isn't held counts as the primary's.
        var member = MemberOf(template);

        // Members compare as records, by Entry and Templates. Outside its own scope a template's
        // key always carries its library key, even for the primary, unlike KeyIn.
        return member == scope ? template.Id : TemplateKey.Of(template.Id, member.Key);
    }

    /// <summary>
    /// Everything a clause may be placed into: every library's templates, not only the primary's.
    /// </summary>
    public IEnumerable<Template> Offered() => _members.SelectMany(member =>
        member.Templates.Ids.Select(id => member.Templates.Find(id)).OfType<Template>());

    public event System.Action? Changed;

    /// <summary>
    /// The ?. reads the delegate once, so a handler removed at the same moment cannot lead to a
    /// call on null.
    /// </summary>
    void Raise() => Changed?.Invoke();

    /// <summary>
    /// Rebuilt on every access, so it follows members swapped in by Set.
    /// </summary>
    ITemplateLibrary PrimaryScope => In(Primary);

    public string Root => this.Primary.Templates.Root;

    /// <summary>
    /// Every lookup through the catalogue goes to the primary's scope without clause search. Keyed
    /// ids reach other libraries, but bare ids reach only the primary.
    /// </summary>
    public IReadOnlyList<string> Ids => this.PrimaryScope.Ids;

    public Template? Find(string id) => this.PrimaryScope.Find(id);

    public Template? Find(string id, int version) => this.PrimaryScope.Find(id, version);

    public IReadOnlyList<int> Versions(string id) => this.PrimaryScope.Versions(id);

    public string? SupersededBy(string id) => this.PrimaryScope.SupersededBy(id);

    /// <summary>
    /// The primary library's identity.
    /// </summary>
    public LibraryIdentity? Identity => Primary.Templates.Identity;

    /// <summary>
    /// True while any member is still reading.
    /// </summary>
    public bool Reading => _members.Any(member => member.Templates.Reading);

    public void Refresh()
    {
        // Refreshes members in order, so an exception from one leaves the rest unrefreshed.
        foreach (var member in _members)
        {
            member.Templates.Refresh();
        }
    }

    /// <summary>
    /// One library as the catalogue carries it: its entry (name, key, primary mark) and its templates.
    /// </summary>
    public sealed record Member(LibraryEntry Entry, ITemplateLibrary Templates)
    {
        public string Key => Entry.Key;

        public bool Primary => Entry.Primary;

        /// <summary>
        /// The entry's name where it has one, what the library names itself by otherwise, the key
        /// where neither is known.
        /// </summary>
        public string Name => Entry.Name is { Length: > 0 } entered ? entered
            : Templates.Identity?.Name is { Length: > 0 } own ? own
            : Entry.Key;

        /// <summary>The library's own id once read, the entry's parsed otherwise.</summary>
        public System.Guid? LibraryId => Templates.Identity is { } identity ? identity.LibraryId
            : System.Guid.TryParse(Entry.LibraryId, out var entered) ? entered : null;
    }

    /// <summary>
    /// One member's half of the catalogue: bare ids name this library's own templates, keyed ids
    /// the library the key names.
    /// </summary>
    sealed class Scope(TemplateCatalogue catalogue, Member own, Boolean clauses) : ITemplateLibrary
    {
        /// <summary>
        /// Which library — and with which id there — a requested one lands in, if any.
        /// </summary>
        (ITemplateLibrary Target, string Id)? Route(string id)
        {
            // A null id is treated as empty, which routes to this scope's own library.
            var (bare, library) = TemplateKey.Parse(id ?? string.Empty);

            // A key naming no held library routes nowhere, so lookups give null or empty rather
            // than falling back to the primary. The key "primary" reaches the first member.
            return (library is null) ? (own.Templates, bare)
                : catalogue.ByKey(library) is { } member ? (member.Templates, bare)
                : null;
        }

        /// <summary>
        /// Every other library, searched only where the scope is for clauses and the id carries no key.
        /// </summary>
        IEnumerable<ITemplateLibrary> Elsewhere(string id) => !clauses || id.Contains(TemplateKey.Separator, StringComparison.Ordinal)
            ? []
            : catalogue.Members.Where(member => member != own).Select(member => member.Templates);

        public string Root => own.Templates.Root;

        /// <summary>
        /// Lists only this library's own ids, even in a clause scope that can find templates
        /// elsewhere.
        /// </summary>
        public IReadOnlyList<string> Ids => own.Templates.Ids;

        /// <summary>
        /// Other libraries are asked only after the own library misses, and only a clause is
        /// accepted from them. Member order decides between several matches.
        /// </summary>
        public Template? Find(string id) =>
            Route(id) is ({ } target, var bare) ? target.Find(bare) ?? Elsewhere(id).Select(library => library.Find(id)).OfType<Template>().FirstOrDefault(found => found.IsClause) : null;

        public Template? Find(string id, int version) => Route(id) is ({ } target, var bare)
            ? target.Find(bare, version) ?? Elsewhere(id).Select(library => library.Find(id, version)).OfType<Template>().FirstOrDefault(found => found.IsClause)
            : null;

        /// <summary>
        /// Versions from elsewhere come from the first library that has any for the id. No clause
        /// check applies here.
        /// </summary>
        public IReadOnlyList<int> Versions(string id) => Route(id) is ({ } target, var bare)
            ? target.Versions(bare) is { Count: > 0 } found ? found : Elsewhere(id).Select(library => library.Versions(id)).FirstOrDefault(other => other.Count > 0) ?? System.Array.Empty<int>()
            : System.Array.Empty<int>();

        /// <summary>
        /// Never searches other libraries, even in a clause scope.
        /// </summary>
        public string? SupersededBy(string id) => Route(id) is ({ } target, var bare) ? target.SupersededBy(bare) : null;

        /// <summary>
        /// Refreshes only the own library, not the libraries reached by key.
        /// </summary>
        public void Refresh() => own.Templates.Refresh();

        public event System.Action? Changed
        {
            // Subscribes straight to the own library, so changes in libraries reached by key or by
            // clause search are not reported through this scope.
            add => own.Templates.Changed += value;
            remove => own.Templates.Changed -= value;
        }

        public LibraryIdentity? Identity => own.Templates.Identity;

        public bool Reading => own.Templates.Reading;
    }
}
