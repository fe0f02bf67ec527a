/*
 * Turns a library entry into a listing record for display, and supplies small single-purpose
 * filter and lookup objects for template work. BuildListing draws on a template store owned by the
 * enclosing tools object, a draft set and a version-mapping delegate. It uses an
 * EntryVersionLoader to load each stored version, then maps it with ToListingVersion. Each helper
 * class holds captured values in public fields, which must be set before its methods are passed as
 * predicates or selectors to LINQ or document-element queries.
 */
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

public sealed partial class TemplateOwnerTools
{
    private sealed partial class LibraryAuthoringScope
    {
        /// <summary>
        /// The tuple holds an id, a base template (Item2), an overriding template (Item3) and a
        /// submission (Item4). Most descriptive fields come from Item3 when present, otherwise
        /// Item2. Terms and Questions always come from Item2. The template store is searched by id
        /// twice, once for Current and once for Offered.
        /// </summary>
        internal LibraryListingTemplate BuildListing(
            ValueTuple<string, Lornetec.HttpListener.Create.Configuration.Template, Lornetec.HttpListener.Create.Configuration.Template, LibrarySubmission>
                entry
        )
        {
            // The loader must have both Parent and entry set before FindVersion runs inside the
            // Versions projection below.
            var loader = new TemplateOwnerTools.EntryVersionLoader();
            loader.Parent = this;
            loader.entry = entry;
            // Name falls back along Item3, then Item2, then the submission, then the raw id. For
            // example, with no templates and no submission, an entry with id "nda" is listed under
            // the name "nda".
            Lornetec.HttpListener.Create.Configuration.Template chosen =
                loader.entry.Item3 ?? loader.entry.Item2;
            Lornetec.HttpListener.Create.Configuration.Template clause = loader.entry.Item2;
            // Versions lists each stored version number for the id, loads it, and maps it through
            // the delegate cached in VersionSelector, which is assigned ToListingVersion on first
            // use. CompanionOnly is written as null rather than false, so only true ever appears.
            // Questions is built only when Item2 is a clause with at least one field, and is null
            // otherwise.
            return new LibraryListingTemplate
            {
                Id = loader.entry.Item1,
                Name =
                    loader.entry.Item3?.Name
                    ?? loader.entry.Item2?.Name
                    ?? loader.entry.Item4?.Name
                    ?? loader.entry.Item1,
                Current = Owner._templates.Find(loader.entry.Item1)?.Version,
                Versions =
                [
                    .. Owner
                        ._templates.Versions(loader.entry.Item1)
                        .Select(loader.FindVersion)
                        .Select(VersionSelector ?? (VersionSelector = ToListingVersion)),
                ],
                SupersededBy = Owner._templates.SupersededBy(loader.entry.Item1),
                Offered = Owner._templates.Find(loader.entry.Item1) != null,
                Draft = drafts.Contains(loader.entry.Item1),
                Kind = chosen?.Kind ?? loader.entry.Item4?.Kind,
                Category = chosen?.Category,
                Tags = chosen?.Tags ?? [],
                PositionOf = chosen?.PositionOf,
                Position = chosen?.Position,
                CompanionOnly = chosen?.CompanionOnly == true ? true : null,
                Terms = loader.entry.Item2?.Terms,
                Questions =
                    clause?.IsClause == true && clause.Fields is { Count: > 0 }
                        ?
                        [
                            .. clause.Fields.Select(
                                DelegateCache.ClauseQuestionFromField
                                    ?? (
                                        DelegateCache.ClauseQuestionFromField =
                                            DelegateCache.Instance.ToClauseQuestion
                                    )
                            ),
                        ]
                        : null,
            };
        }

        /// <summary>
        /// MustUpdate becomes a plain flag: true whenever the template carries any MustUpdate
        /// value. Published is passed through Shown together with the scope's named value, not
        /// copied directly.
        /// </summary>
        internal LibraryListingVersion ToListingVersion(Lornetec.HttpListener.Create.Configuration.Template template) =>
            new()
            {
                Version = template.Version,
                Name = template.Name,
                Fields = template.Fields.Count,
                Slots = template.Slots.Count,
                MustUpdate = template.MustUpdate != null,
                Published = TemplateOwnerTools.Shown(template.Published, named),
            };
    }

    /// <summary>
    /// Carries one listing entry and its authoring scope so that version numbers can be turned into
    /// stored templates for that entry's id.
    /// </summary>
    private sealed class EntryVersionLoader
    {
        public ValueTuple<
            string,
            Lornetec.HttpListener.Create.Configuration.Template,
            Lornetec.HttpListener.Create.Configuration.Template,
            LibrarySubmission
        > entry;
        public TemplateOwnerTools.LibraryAuthoringScope Parent;
        /// <summary>
        /// Looks up the exact version under the entry's id through the parent scope's owner, so
        /// Parent must not be null.
        /// </summary>
        internal Lornetec.HttpListener.Create.Configuration.Template FindVersion(int version) =>
            Parent.Owner._templates.Find(entry.Item1, version);
    }

    /// <summary>
    /// Matches a content control when the tag that DocumentAssembly.TagOf reads from it equals the
    /// stored tag exactly.
    /// </summary>
    private sealed class TagMatcher2
    {
        public string tag;
        internal bool MatchesTag(DocumentFormat.OpenXml.Wordprocessing.SdtElement sdt) =>
            DocumentAssembly.TagOf(sdt) == tag;
    }

    /// <summary>
    /// Holds one field id, a slot id, a slot-name set, the owning tools and a form. Its methods
    /// select or exclude fields, slots and content controls tied to that field.
    /// </summary>
    private sealed class FieldSlotFilter
    {
        public string fieldId;
        public string id;
        public HashSet<string> slots;
        public TemplateOwnerTools TemplateOwner;
        public Lornetec.HttpListener.Create.Configuration.Template form;
        public Func<DocumentFormat.OpenXml.Wordprocessing.SdtElement, bool> SdtFilter;
        internal bool MatchesFieldId(
            Lornetec.HttpListener.Create.Configuration.TemplateField candidate
        ) => candidate.Id == fieldId;

        internal bool SlotMatchesField(
            KeyValuePair<string, Lornetec.HttpListener.Create.Configuration.TemplateSlotDefinition> slot
        ) => slot.Value.Field == fieldId;

        /// <summary>
        /// A tag counts only if SlotTag.Parse yields a pair whose first part equals id and whose
        /// second part is in slots. Tags that do not parse, or that belong to another id, give
        /// false.
        /// </summary>
        internal bool SlotTagMatches(DocumentFormat.OpenXml.Wordprocessing.SdtElement sdt)
        {
            ValueTuple<string, string>? nullableTuple = SlotTag.Parse(
                DocumentAssembly.TagOf(sdt)
            );
            if (nullableTuple.HasValue)
            {
                ValueTuple<string, string> valueTuple = nullableTuple.GetValueOrDefault();
                if (valueTuple.Item1 == id)
                    return slots.Contains(valueTuple.Item2);
            }
            return false;
        }

        internal bool FieldIdDiffers(
            Lornetec.HttpListener.Create.Configuration.TemplateField candidate
        ) => candidate.Id != fieldId;

        internal bool SlotNotInSet(
            KeyValuePair<string, Lornetec.HttpListener.Create.Configuration.TemplateSlotDefinition> slot
        ) => !slots.Contains(slot.Key);

        /// <summary>
        /// Checks a declared companion against the owner's template store in the context of the
        /// stored form.
        /// </summary>
        internal CompanionCheck CheckCompanion(
            Lornetec.HttpListener.Create.Configuration.TemplateCompanion declared
        ) => Companions.Check(TemplateOwner._templates, form, declared);
    }

    /// <summary>
    /// When shown is false every child passes. When it is true, only bookmark start and end
    /// elements pass.
    /// </summary>
    private sealed class BookmarkFilter
    {
        public bool shown;
        public Func<DocumentFormat.OpenXml.OpenXmlElement, bool> ChildFilter;
        internal bool IsAllowedChild(DocumentFormat.OpenXml.OpenXmlElement child) =>
            !shown || child is DocumentFormat.OpenXml.Wordprocessing.BookmarkStart or DocumentFormat.OpenXml.Wordprocessing.BookmarkEnd;
    }

    private sealed class ImporterFieldFilter
    {
        public string importerId;
        public IReadOnlyList<Lornetec.HttpListener.Create.Configuration.TemplateField> named;
        internal bool ImporterIdDiffers(ITemplateImporter known) => known.Id != importerId;

        /// <summary>
        /// True when no field in named has this id, so an empty list makes every name count as
        /// missing.
        /// </summary>
        internal bool NoFieldNamed(string field) =>
            named.All(question => question.Id != field);
    }

    /// <summary>
    /// Finds regions the form lacks, and fields whose ids are not in the asked set.
    /// </summary>
    private sealed class UnaskedRegionFilter
    {
        public Lornetec.HttpListener.Create.Configuration.Template form;
        public HashSet<string> asked;
        internal bool RegionNotInForm(
            KeyValuePair<string, Lornetec.HttpListener.Create.Configuration.TemplateRegion> region
        ) => !form.Regions.ContainsKey(region.Key);

        internal bool FieldNotAsked(
            Lornetec.HttpListener.Create.Configuration.TemplateField field
        ) => !asked.Contains(field.Id);
    }

    /// <summary>
    /// Each Resolve method prefers the form's own entry under the same key and falls back to the
    /// value passed in. ResolveTerm also falls back when the form has no Terms at all.
    /// </summary>
    private sealed class TemplateResolver
    {
        public Lornetec.HttpListener.Create.Configuration.Template form;
        public TemplateOwnerTools Owner;
        public Lornetec.HttpListener.Create.Configuration.Template draft;
        internal Lornetec.HttpListener.Create.Configuration.TemplateSlotDefinition ResolveSlot(
            KeyValuePair<string, Lornetec.HttpListener.Create.Configuration.TemplateSlotDefinition> slot
        ) => form.Slots.GetValueOrDefault(slot.Key) ?? slot.Value;

        internal Lornetec.HttpListener.Create.Configuration.TemplateRegion ResolveRegion(
            KeyValuePair<string, Lornetec.HttpListener.Create.Configuration.TemplateRegion> region
        ) => form.Regions.GetValueOrDefault(region.Key) ?? region.Value;

        internal string ResolveTerm(KeyValuePair<string, string> term) =>
            form.Terms?.GetValueOrDefault(term.Key) ?? term.Value;

        /// <summary>
        /// Unlike the form-based resolvers above, companion validation runs against draft, so both
        /// fields may need setting.
        /// </summary>
        internal CompanionCheck ValidateCompanion(
            Lornetec.HttpListener.Create.Configuration.TemplateCompanion declared
        ) => Companions.Check(Owner._templates, draft, declared);
    }

    /// <summary>
    /// True when the draft has no field with this id, which lets callers reject duplicates before
    /// adding a field.
    /// </summary>
    private sealed class FieldUniquenessCheck
    {
        public Lornetec.HttpListener.Create.Configuration.Template draft;
        internal bool AllFieldsDistinctFrom(
            Lornetec.HttpListener.Create.Configuration.TemplateField field
        ) => draft.Fields.All(known => known.Id != field.Id);
    }

    private sealed class CompanionProblemReader
    {
        public TemplateOwnerTools Owner;
        public Lornetec.HttpListener.Create.Configuration.Template draft;
        /// <summary>
        /// Returns only the Problem text from the companion check, which is checked against the
        /// draft.
        /// </summary>
        internal string CompanionProblem(Lornetec.HttpListener.Create.Configuration.TemplateCompanion declared) =>
            Companions.Check(Owner._templates, draft, declared).Problem;
    }

    private sealed class ImporterLookup
    {
        public TemplateOwnerTools Owner;
        public List<Lornetec.HttpListener.Create.Configuration.TemplateField> fields;
        public Func<string, ITemplateImporter> ImporterSelector;
        public Func<
            Lornetec.HttpListener.Create.Configuration.TemplateField,
            bool
        > FieldFilter;
        /// <summary>
        /// Returns the first registered importer whose Id matches, or null when none does.
        /// </summary>
        internal ITemplateImporter FindImporter(string known) =>
            Owner._importers.Importers.FirstOrDefault(importer => importer.Id == known);

        /// <summary>
        /// True when no field already in fields shares this field's id.
        /// </summary>
        internal bool FieldNameUnique(
            Lornetec.HttpListener.Create.Configuration.TemplateField field
        ) => fields.All(known => known.Id != field.Id);
    }
}
