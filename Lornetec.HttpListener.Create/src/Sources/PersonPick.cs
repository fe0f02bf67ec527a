using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Lornetec.HttpListener.Create.Sources
{
    /// <summary>
    /// A person or organisation offered for completion. The same shape whether it
    /// came from the directory or off a matter - the source marker is the only
    /// thing that says which it is.
    /// </summary>
    public sealed record PersonPick
    {
        /// <summary>A directory user id, a contact's id, or a party's role and name.</summary>
        public required string Id { get; init; }

        /// <summary>The party's own id - matter parties only.</summary>
        public string? Key { get; init; }

        /// <summary>The name the recipient name control is given.</summary>
        public required string Name { get; init; }

        /// <summary>The source the pick came from.</summary>
        public required string SourceId { get; init; }

        /// <summary>Job title - directory records only.</summary>
        public string Title { get; init; } = string.Empty;

        /// <summary>Office location - directory records only.</summary>
        public string Office { get; init; } = string.Empty;

        /// <summary>Direct line - directory records only.</summary>
        public string Phone { get; init; } = string.Empty;

        /// <summary>Email address - what the same person is recognised by across sources.</summary>
        public string Email { get; init; } = string.Empty;

        /// <summary>The contact's organisation - contact records only.</summary>
        public string Organisation { get; init; } = string.Empty;

        /// <summary>Postal address, one string per line.</summary>
        public IReadOnlyList<string> Address { get; init; } = [];

        /// <summary>The party's number - matter parties only.</summary>
        public string Number { get; init; } = string.Empty;

        /// <summary>The record's own party role.</summary>
        public string Role { get; init; } = string.Empty;

        /// <summary>Where a notice goes.</summary>
        public IReadOnlyList<string> NoticeAddress { get; init; } = [];

        /// <summary>How the person likes to be addressed - empty when the record has no salutation.</summary>
        public string Salutation { get; init; } = string.Empty;

        /// <summary>A party's kind.</summary>
        public string Kind { get; init; } = string.Empty;
    }

    /// <summary>
    /// Search across the people sources - the records on a matter, the firm
    /// directory, the contacts on the matters, and the address book.
    /// </summary>
    public static class PeopleSearch
    {
        /// <summary>A person or organisation likely to be the author of the document.</summary>
        public const string Author = "author";

        /// <summary>A person or organisation likely to be a recipient.</summary>
        public const string Person = "person";

        /// <summary>A party on the matter.</summary>
        public const string Party = "party";

        /// <summary>A postal address.</summary>
        public const string Address = "address";

        /// <summary>An addressee - a pick with a postal address.</summary>
        public const string Addressee = "addressee";

        /// <summary>
        /// Keyed on the list instance, not its contents. A directory that returns a new list on
        /// each call rebuilds the index every time. A list changed in place keeps its old index. An
        /// entry goes once its list is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<IReadOnlyList<PersonRecord>, SearchIndex<PersonRecord>> DirectoryIndexes = new();

        /// <summary>Every kind a search knows.</summary>
        public static readonly IReadOnlyList<string> Kinds = [Author, Person, Party, Address, Addressee];

        /// <summary>The kinds a picker may be pointed at.</summary>
        public static readonly IReadOnlyList<string> ListKinds = [Party, Addressee, Person];

        /// <summary>The weight of being on the matter a search began on.</summary>
        private const int OnTheMatter = 12;

        /// <summary>The fields a person is found by, each with what finding on one is worth.</summary>
        public static SearchFields Fields(PersonRecord person) => new(
            new SearchField(SearchText.Of(person.Name), 3, SearchFieldKind.Name),
            new SearchField(SearchText.Of(person.Title), 1, SearchFieldKind.Words),
            new SearchField(SearchText.Of(person.Office), 1, SearchFieldKind.Words),
            new SearchField(SearchText.Of(person.Department), 1, SearchFieldKind.Words),
            new SearchField(SearchText.Of(person.Email), 1, SearchFieldKind.Words));

        /// <summary>The fields a pick is found by.</summary>
        public static SearchFields Fields(PersonPick pick) => new(
            new SearchField(SearchText.Of(pick.Name), 3, SearchFieldKind.Name),
            new SearchField(SearchText.Of(pick.Organisation), 2, SearchFieldKind.Name),
            new SearchField(SearchText.Of(pick.Number), 1, SearchFieldKind.Number),
            new SearchField(SearchText.Of(pick.Email), 1, SearchFieldKind.Words));

        /// <summary>
        /// The picks that are both relevant and wanted, the best matches first, and
        /// how many more would not fit in <paramref name="limit"/>.
        /// </summary>
        /// <param name="query">What is being typed.</param>
        /// <param name="kind">
        /// <see cref="Author"/> searches the directory only; <see cref="Person"/> the
        /// matter, the directory, the matters' contacts and the address book; any
        /// other kind all of these but the directory.
        /// </param>
        /// <param name="matter">
        /// The matter a search is for - its parties and contacts are offered, and
        /// what matches on it rides up the list.
        /// </param>
        public static (IReadOnlyList<PersonPick> Picks, int More) Find(string? query, string? kind,
            MatterRecord? matter, IFirmDirectory directory,
            IReadOnlyList<MatterRecord> matters, IReadOnlyList<ContactRecord> addressBook,
            int limit, string? role = null, IReadOnlyList<Lornetec.HttpListener.Create.Configuration.PartyRole>? partyRoles = null)
        {
            var search = SearchQuery.Parse(query);
            // Collects weighted picks from every source in turn. The append order settles ties in
            // the final sort.
            var onMatter = new List<(PersonPick, int)>();
            if (kind != Author)
            {
                // The matter's own records, above the directory - and above those
                // again when they hold the role being searched for.
                var wanted = OnMatter(matter).Where(pick => Wanted(pick, kind)).ToList();
                // Matter picks outweigh every other source. A name match worth 3 scores 3 + 12 =
                // 15, or 27 when the pick also holds the wanted role. Unlike the other sources,
                // this one is not skipped for an empty query.
                onMatter.AddRange(search.Matches(wanted, Fields).Select(match =>
                    (match.Record, match.Score + OnTheMatter + (InRole(match.Record, role, partyRoles ?? []) ? OnTheMatter : 0))));
            }
            // An Author search with an empty query returns nothing, because the matter block above
            // is skipped for Author. A null kind never reaches the directory.
            if (!search.IsEmpty && kind is Author or Person)
            {
                // The index is keyed on the snapshot the directory hands back, so
                // it is built again only when the directory changes.
                var directoryPeople = directory.People();
                var index = DirectoryIndexes.GetValue(directoryPeople,
                    all => new SearchIndex<PersonRecord>(all, Fields));
                onMatter.AddRange(index.Matches(search)
                    .Select(match => (FromDirectory(match.Record), match.Score)));
            }
            if (!search.IsEmpty && kind != Author)
            {
                // The contacts on the matters.
                onMatter.AddRange(RecordSearch.Contacts(matters).Matches(search)
                    .Select(match => (FromContact(match.Record), match.Score))
                    .Where(match => Wanted(match.Item1, kind)));
                // The firm's own address book.
                onMatter.AddRange(search.Matches(
                    addressBook.Select(FromContact).Where(pick => Wanted(pick, kind)), Fields));
            }
            // The sort must come before DistinctBy, which keeps the first copy of each key, so a
            // person found in several sources survives as their highest-weighted pick.
            // OrderByDescending is stable, so equal weights keep the order the sources were added
            // in.
            var picks = onMatter.OrderByDescending(match => match.Item2).Select(match => match.Item1)
                .DistinctBy(OneRowKey).ToList();
            // Math.Max keeps More at zero when the limit is above the count. For example, 30 picks
            // with limit 10 give 10 shown and More 20. A limit of 0 shows nothing and gives More
            // 30.
            IReadOnlyList<PersonPick> shown = [.. picks.Take(limit)];
            // The deduplicated total, not the sum of the sources - a pick found
            // twice counts once.
            return (shown, Math.Max(0, picks.Count - limit));
        }

        /// <summary>
        /// The people and addresses a matter's own record offers.
        /// </summary>
        private static IEnumerable<PersonPick> OnMatter(MatterRecord? matter)
        {
            if (matter == null)
            {
                // Without a matter there are no matter picks, but the other sources are still
                // searched.
                return [];
            }
            // Only these four roles are read from the proceeding, besides its own party list.
            string[] roles = ["plaintiff", "defendant", "applicant", "respondent"];
            // The proceeding's parties, and whoever it holds in each of the four roles.
            var parties = matter.Parties;
            var proceeding = matter.Proceeding;
            // The same party can arrive from the matter and from the proceeding, or under several
            // roles. The matter's own list comes first, so its copy wins the DistinctBy below.
            var addressed = parties.Concat(proceeding == null
                ? Array.Empty<PartyRecord>()
                : proceeding.Parties.Concat(roles.SelectMany(proceeding.InRole)));
            // Every named party once per role, then the matter's contacts.
            return addressed
                .Where(party => !string.IsNullOrWhiteSpace(party.Name))
                .DistinctBy(party => (party.Role, party.Name))
                .Select(party => FromParty(party, matter.SourceId))
                .Concat(matter.Contacts.Select(FromContact));
        }

        /// <summary>
        /// Whether the pick holds the role the search is for, as the configured
        /// party roles spell it.
        /// </summary>
        private static bool InRole(PersonPick pick, string? role, IReadOnlyList<Lornetec.HttpListener.Create.Configuration.PartyRole> partyRoles)
        {
            // A null or blank role never adds the role weight.
            return !string.IsNullOrWhiteSpace(role) && Lornetec.HttpListener.Create.Configuration.PartyRole.Matches(pick.Role, role, partyRoles);
        }

        /// <summary>
        /// Whether the pick can be offered for the kind - an address or addressee
        /// wants a pick with an address.
        /// </summary>
        private static bool Wanted(PersonPick pick, string? kind)
        {
            // Kinds other than address and addressee take every pick. Directory picks carry no
            // address, but the directory is only searched for Author and Person, so this filter
            // never removes them.
            return kind is not (Address or Addressee) || pick.Address.Any(line => !string.IsNullOrWhiteSpace(line));
        }

        /// <summary>The same person or organisation, whatever the source - by email address when there is one.</summary>
        private static string OneRowKey(PersonPick pick)
        {
            return string.IsNullOrWhiteSpace(pick.Email)
                ? pick.SourceId + ":" + pick.Id
                : pick.Email.Trim().ToLowerInvariant();
        }

        private static PersonPick FromDirectory(PersonRecord person)
        {
            // Directory picks always carry this fixed source id. The id therefore separates them
            // from contacts in OneRowKey when there is no email.
            return new PersonPick
            {
                Id = person.Id,
                Name = person.Name,
                SourceId = "activeDirectory",
                Title = person.Title ?? string.Empty,
                Office = person.Office ?? string.Empty,
                Phone = person.Phone ?? string.Empty,
                Email = person.Email ?? string.Empty,
            };
        }

        /// <summary>
        /// Null fields become empty so OneRowKey and Wanted never see null.
        /// </summary>
        private static PersonPick FromContact(ContactRecord contact)
        {
            return new PersonPick
            {
                Id = contact.Id,
                Name = contact.Name,
                SourceId = contact.SourceId,
                Email = contact.Email ?? string.Empty,
                Organisation = contact.Organisation ?? string.Empty,
                Address = contact.Address ?? [],
                Salutation = contact.Salutation ?? string.Empty,
            };
        }

        /// <summary>
        /// The id a party is picked by - "role:name", so the same name in each
        /// role stays apart.
        /// </summary>
        internal static string PartyId(PartyRecord party) => party.Role + ":" + party.Name;

        private static PersonPick FromParty(PartyRecord party, string sourceId)
        {
            // Id is role and name, so one party in two roles gives two picks. Key keeps the
            // party's own id.
            return new PersonPick
            {
                Id = PartyId(party),
                Key = party.Id,
                Name = party.Name,
                SourceId = sourceId,
                Address = party.Address ?? [],
                Number = party.Number ?? string.Empty,
                Role = party.Role,
                Kind = party.Kind ?? string.Empty,
            };
        }
    }
}
