using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Lornetec.HttpListener.Create.Configuration;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Lays a template down: repeat copies of every region over the list answers,
/// drop what no one chose, put the chosen clauses and block terms into their
/// regions, and note where every removed part stood so it can be found again.
/// <see cref="LaidRegions"/> is the carry-over - the parts, the removals and
/// the anchors of the run.
/// </summary>
public static partial class DocumentAssembly
{
	/// <summary>
	/// Lays the template into the document's body and reports what was laid, or
	/// returns <see cref="LaidRegions.Empty"/> when the package has no body.
	/// </summary>
	public static LaidRegions Apply(
		WordprocessingDocument document,
		Template template,
		IReadOnlyDictionary<string, string> asked,
		LogicSources sources)
	{
		if (document.MainDocumentPart?.Document?.Body is not {} body)
		{
			return LaidRegions.Empty;
		}

		// A template without regions and a body without any region have
		// nothing to lay down.
		if (template.Regions.Count == 0 && !body.Descendants<SdtElement>().Any(sdt => RegionTag.Parse(TagOf(sdt)) is not null))
		{
			return LaidRegions.Empty;
		}

		// The run map is taken before anything is laid, because laying clones and removes units;
		// it must reflect the template's own adjacency so that the removed parts of one run share
		// a key.
		var work = new Work(document, template, sources, RunsOf(body, template));
		work.ProcessWithin(body, template, new AnswerScope(template, asked, null, null), null);
		var anchors = work.PlaceAnchors(body);

		return new LaidRegions
		{
			Regions = Collect(body, template, work),
			Anchors = anchors,
			Clauses = work.Clauses,
			ClauseTemplates = work.ClauseTemplates,
			Blocks = work.Blocks,
			Notes = work.Notes,
			Runs = work.Runs,
		};
	}

	/// <summary>The tag an SDT carries, or null when it has none.</summary>
	internal static string? TagOf(SdtElement sdt) =>
		sdt.SdtProperties?.GetFirstChild<Tag>()?.Val?.Value;

	internal static string? UnitRegionId(OpenXmlElement child, Template template)
	{
		// A block SDT of this template is a unit named by its head.
		if (child is SdtBlock block && RegionTag.Parse(TagOf(block)) is var (owner, key) && owner == template.Id)
		{
			return LogicPath.Split(key).Head;
		}

		if (child is TableRow row)
		{
			foreach (var sdt in row.Descendants<SdtElement>())
			{
				// A row counts as a unit only when it directly holds a repeating region's SDT; an
				// SDT in a nested table's row belongs to that inner row.
				if (RegionTag.Parse(TagOf(sdt)) is var (rowOwner, rowKey) && rowOwner == template.Id
					&& template.Regions.GetValueOrDefault(LogicPath.Split(rowKey).Head) is {Repeat: not null}
					&& sdt.Ancestors<TableRow>().FirstOrDefault() == row)
				{
					return LogicPath.Split(rowKey).Head;
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Maps each region to the first region of the run of adjacent units it
	/// stands in, so neighbouring regions share one anchor key.
	/// </summary>
	internal static Dictionary<string, string> RunsOf(Body body, Template template)
	{
		var runs = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var parent in body.Descendants<SdtElement>()
			.Where(sdt => RegionTag.Parse(TagOf(sdt))?.TemplateId == template.Id)
			.Select(sdt => UnitOf(sdt, template).Parent)
			.OfType<OpenXmlElement>()
			.Distinct())
		{
			string? run = null;
			foreach (var child in parent.ChildElements)
			{
				if (UnitRegionId(child, template) is {} id)
				{
					// The first unit of an unbroken sequence names the run for every unit in it.
					run ??= id;
					// A region met again in a later parent keeps the run it was first given.
					runs.TryAdd(id, run);
				}
				else
				{
					// Any child that is not a unit ends the run.
					run = null;
				}
			}
		}

		return runs;
	}

	/// <summary>The table row a repeating region's SDT sits in; every other SDT is its own unit.</summary>
	internal static OpenXmlElement UnitOf(SdtElement sdt, Template template) =>
		RegionTag.Parse(TagOf(sdt)) is var (_, key)
			&& template.Regions.GetValueOrDefault(LogicPath.Split(key).Head) is {Repeat: not null}
			&& sdt.Ancestors<TableRow>().FirstOrDefault() is {} row
				? row
				: sdt;

	private static List<PlacedRegion> Collect(Body body, Template template, Work work)
	{
		var regions = new List<PlacedRegion>();
		foreach (var sdt in body.Descendants<SdtElement>())
		{
			var tag = TagOf(sdt);
			if (RegionTag.Parse(tag) is var (owner, key) && owner == template.Id)
			{
				var (head, sub) = LogicPath.Split(key);
				var rule = template.Regions.GetValueOrDefault(head);
				// A region outside any recorded run is its own run.
				var words = work.Runs.GetValueOrDefault(head, head);

				regions.Add(new PlacedRegion(
					Path: key,
					RegionId: head,
					Item: sub,
					Parent: ParentPath(sdt, template),
					Run: rule is {Repeat: not null} ? words : LogicPath.Of(words, sub),
					Kind: rule is {Repeat: not null} && sdt.Ancestors<TableRow>().Any() ? "row" : "block"));
			}
			else if (ClauseTag.Parse(tag) is var (name, number))
			{
				var parent = ParentPath(sdt, template);
				regions.Add(new PlacedRegion(
					Path: LogicPath.Clause(name),
					RegionId: name,
					Item: null,
					Parent: parent,
					Run: parent + "/clauses",
					Kind: "clause",
					ClauseId: name,
					ClauseVersion: number));
			}
		}

		return regions;
	}

	internal static string? ParentPath(OpenXmlElement element, Template template)
	{
		// Ancestors go from the innermost outward, so the nearest enclosing region or clause is
		// the parent.
		foreach (var sdt in element.Ancestors<SdtElement>())
		{
			var tag = TagOf(sdt);
			if (RegionTag.Parse(tag) is {TemplateId: var owner, Path: var key} && owner == template.Id)
			{
				return key;
			}

			if (ClauseTag.Parse(tag) is var (name, _))
			{
				return LogicPath.Clause(name);
			}
		}

		return null;
	}

	/// <summary>
	/// Strips the bookmarks and the paragraph and text ids from an element and
	/// everything in it, so a copy does not repeat the original's identity.
	/// </summary>
	internal static void Fresh(OpenXmlElement element)
	{
		// The bookmarks are listed before removal, since removing them while walking the tree
		// would break the walk.
		foreach (var node in new[] {element}.Concat(element.Descendants())
			.Where(node => node is BookmarkStart or BookmarkEnd)
			.ToList())
		{
			node.Remove();
		}

		foreach (var node in new[] {element}.Concat(element.Descendants()))
		{
			// Only the paragraph and text ids of the Word 2010 namespace are stripped; other
			// attributes stay.
			foreach (var attribute in node.GetAttributes()
				.Where(attribute =>
					attribute.LocalName is "paraId" or "textId"
					&& attribute.NamespaceUri == "http://schemas.microsoft.com/office/word/2010/wordml")
				.ToList())
			{
				node.RemoveAttribute(attribute.LocalName, attribute.NamespaceUri);
			}
		}
	}

	private sealed partial class Work(
		WordprocessingDocument document,
		Template template,
		LogicSources sources,
		Dictionary<string, string> runs)
	{
		private readonly Dictionary<OpenXmlElement, string> _removed = new();
		private readonly List<OpenXmlElement> _removedFromClauses = new();
		private readonly HashSet<int> _sdtIds =
			document.MainDocumentPart!.Document!.Body!.Descendants<SdtId>()
				.Select(id => id.Val?.Value ?? 0)
				.ToHashSet();
		private int _nextSdtId = 172_032;

		public Dictionary<string, string> Runs { get; } = runs;

		public Dictionary<string, int> Clauses { get; } = new(StringComparer.Ordinal);

		public Dictionary<string, Template> ClauseTemplates { get; } = new(StringComparer.Ordinal);

		public Dictionary<string, int> Blocks { get; } = new(StringComparer.Ordinal);

		public List<string> Notes { get; } = new();

		public int NextSdtId()
		{
			// The set starts with every SDT id already in the body (a missing value counts as 0),
			// so a new id never repeats one in the document or one handed out earlier.
			while (!_sdtIds.Add(_nextSdtId))
			{
				_nextSdtId++;
			}

			return _nextSdtId++;
		}

		public void ProcessWithin(OpenXmlElement within, Template owner, AnswerScope scope, string? item)
		{
			// The walk inserts and removes elements, so the regions are listed first rather than
			// enumerated live.
			foreach (var sdt in DirectRegions(within, owner).ToList())
			{
				Process(sdt, owner, scope, item);
			}
		}

		private static IEnumerable<SdtElement> DirectRegions(OpenXmlElement within, Template owner)
		{
			foreach (var sdt in within.Descendants<SdtElement>())
			{
				if (RegionTag.Parse(TagOf(sdt)) is not var (tag, _) || tag != owner.Id)
				{
					continue;
				}

				// Only regions not enclosed by another region or clause below `within` are taken
				// here. Nested ones are laid when their enclosing region or clause is laid, with
				// that scope.
				var nested = false;
				for (var parent = sdt.Parent; parent is not null && parent != within; parent = parent.Parent)
				{
					if (parent is SdtElement nest && (RegionTag.Parse(TagOf(nest)) is not null
						|| ClauseTag.Parse(TagOf(nest)) is not null))
					{
						nested = true;
						break;
					}
				}

				if (!nested)
				{
					yield return sdt;
				}
			}
		}

		private void Repeat(SdtElement sdt, OpenXmlElement unit, Template owner, AnswerScope scope, string id, string listId, string? item)
		{
			var field = owner.Field(listId);
			var options = field is not null
				? ListAnswers.Items(scope.Answer(listId))
				: (IReadOnlyList<ListAnswerItem>)System.Array.Empty<ListAnswerItem>();
			// An unknown list field and a list with no answers both remove the region, and so
			// leave an anchor.
			if (options.Count == 0)
			{
				Remove(unit, owner, id, item);
				return;
			}

			foreach (var option in options)
			{
				var clone = unit.CloneNode(true);
				Retag(clone, owner.Id, option.Key);
				// Each clone goes in before the original unit, so the copies keep the answer
				// order. The original stays as the insertion point until it is removed after the
				// loop.
				unit.InsertBeforeSelf(clone);

				// When the unit is a whole row, the region's SDT sits inside the
				// clone - find it by its region id.
				var cloneRegion = clone as SdtElement
					?? clone.Descendants<SdtElement>().First(candidate =>
						RegionTag.Parse(TagOf(candidate)) is var (tag, key) && tag == owner.Id
						&& LogicPath.Split(key).Head == id);
				// The field is not null here: without a field there are no options, and the region
				// was already removed.
				var itemScope = scope.InItem(field!, option);
				ProcessWithin(cloneRegion, owner, itemScope, option.Key);

				// Regions in the row's other cells still belong to the item.
				foreach (var cell in (clone as TableRow)?.Elements<TableCell>() ?? System.Array.Empty<TableCell>())
				{
					// The cell holding the item's region was laid just above; laying it again
					// would repeat the work.
					if (!cell.Descendants().Contains(cloneRegion))
					{
						ProcessWithin(cell, owner, itemScope, option.Key);
					}
				}
			}

			unit.Remove();
		}

		/// <summary>
		/// Points the slot and region tags inside a clone at the item's copy,
		/// gives every SDT in it a fresh id and strips the copied bookmarks and
		/// paragraph ids.
		/// </summary>
		private void Retag(OpenXmlElement clone, string templateId, string key)
		{
			foreach (var sdt in new[] {clone}.Concat(clone.Descendants()).OfType<SdtElement>())
			{
				var tag = sdt.SdtProperties?.GetFirstChild<Tag>();
				if (SlotTag.Parse(tag?.Val?.Value) is var (owner, slotKey) && owner == templateId)
				{
					// The key becomes the head plus the item key, and any earlier sub-key is
					// dropped, so nested copies point at this item.
					tag!.Val = SlotTag.Of(templateId, LogicPath.Of(LogicPath.Split(slotKey).Head, key));
				}
				else if (RegionTag.Parse(tag?.Val?.Value) is var (rt, rk) && rt == templateId)
				{
					tag!.Val = RegionTag.Of(templateId, LogicPath.Of(LogicPath.Split(rk).Head, key));
				}

				var id = sdt.SdtProperties?.GetFirstChild<SdtId>();
				if (id is not null)
				{
					id.Val = NextSdtId();
				}
			}

			DocumentAssembly.Fresh(clone);
		}

		private void PlaceClauses(SdtElement sdt, OpenXmlElement unit, Template owner, AnswerScope scope, string id, string? item, IReadOnlyList<string> clauseIds)
		{
			var blocks = new List<SdtBlock>();
			foreach (var named in clauseIds
				.Select(named => sources.InPlaceOf(named, LogicPath.Of(id, item)))
				.Distinct(StringComparer.Ordinal))
			{
				var clause = sources.Clause(named);
				if (clause is null)
				{
					Notes.Add($"clause '{named}' is not in the library on this computer; region '{id}' is laid down without it");
					continue;
				}

				var placed = ClauseBlocks.Place(document, clause, NextSdtId);
				ProcessWithin(placed, clause,
					scope with {Template = clause, List = null, Item = null}, null);

				// Each placed clause gets the numbering definitions it needs, and
				// the styles its own copy of them.
				ClauseNumbering.Apply(placed, ClauseNumbering.StylesFor(owner, owner.Regions.GetValueOrDefault(id)), document);

				blocks.Add(placed);
				Clauses[named] = clause.Version;
				ClauseTemplates[named] = clause;
			}

			// With no clause placed, or nowhere to place them, the region goes.
			if (blocks.Count == 0 || sdt is not SdtBlock {SdtContentBlock: {} holder})
			{
				Remove(unit, owner, id, item);
				return;
			}

			holder.RemoveAllChildren();
			holder.Append(blocks);
		}

		private void LayBlock(SdtElement sdt, OpenXmlElement unit, Template owner, AnswerScope scope, string id, string? item, string blockId, TemplateRegion rule)
		{
			var block = sources.Clause(blockId);
			if (block is null)
			{
				Notes.Add($"block '{blockId}' is not in the library on this computer; region '{id}' is left out");
				Remove(unit, owner, id, item);
				return;
			}

			if (sdt is not SdtBlock {SdtContentBlock: {} holder})
			{
				Remove(unit, owner, id, item);
				return;
			}

			if (block.Fields.Count > 0 || block.Slots.Count > 0 || block.Regions.Count > 0)
			{
				Notes.Add($"block '{blockId}' asks questions or has parts of its own, which a block laid in region '{id}' does not fill; a block says only terms");
			}

			holder.RemoveAllChildren();
			holder.Append(ClauseBlocks.Lay(document, block, NextSdtId));

			// The block's own terms: filled from the rule's words where it gives
			// any, else the term's own word.
			foreach (var term in holder.Descendants<SdtRun>().ToList())
			{
				if (TermTag.Parse(TagOf(term)) is not var (templateId, word) || templateId != block.Id)
				{
					continue;
				}

				// With no runs in the term there is no formatting to copy, and the word is taken
				// from empty text.
				var content = term.SdtContentRun?.Elements<Run>().ToList() ?? (ICollection<Run>)[];
				var formatting = content.FirstOrDefault()?.RunProperties;
				var answer = rule.Terms?.GetValueOrDefault(word);

				List<OpenXmlElement> replacement = answer is not null
					? BlockWords(answer, owner, scope, item, formatting)
					: [Plain(ClauseTerms.Word(word, string.Concat(content.Select(run => run.InnerText)), block, owner), formatting)];

				foreach (var element in replacement)
				{
					term.InsertBeforeSelf(element);
				}

				term.Remove();
			}

			Blocks[blockId] = block.Version;
		}

		/// <summary>
		/// The rule's words, with the fields of the owner being laid filled from
		/// whatever was asked and left visibly empty when nothing was.
		/// </summary>
		private List<OpenXmlElement> BlockWords(string words, Template owner, AnswerScope scope, string? item, RunProperties? formatting)
		{
			var parts = new List<OpenXmlElement>();
			var position = 0;
			// Text between the matches is kept as plain runs. For example, 20 characters with one
			// match at Index 5 and Length 7 give Plain(0..5), the field part, then Plain(12..20).
			foreach (Match placeholder in BlockTerms.FieldPattern().Matches(words))
			{
				if (placeholder.Index > position)
				{
					parts.Add(Plain(words[position..placeholder.Index], formatting));
				}

				var fieldId = placeholder.Groups[1].Value;
				if (BlockTerms.SlotFor(owner, fieldId) is not {} slot)
				{
					parts.Add(Plain(scope.Answer(fieldId), formatting));
				}
				else
				{
					// Only fields of the list being repeated get the item key; other fields point
					// at the slot outside any item.
					var inRegion = item is not null && scope.List?.Fields.Any(field => field.Id == fieldId) == true;
					var label = ListAnswers.AnyField(owner, fieldId)?.Label ?? fieldId;
					var run = new Run();
					if (formatting is not null)
					{
						run.Append(formatting.CloneNode(true));
					}

					run.Append(new Text($"[{label}]"));
					parts.Add(new SdtRun(
						new SdtProperties(
							new SdtAlias {Val = label},
							new Tag {Val = SlotTag.Of(owner.Id, LogicPath.Of(slot, inRegion ? item : null))},
							new SdtId {Val = NextSdtId()},
							new SdtContentText()),
						new SdtContentRun(run)));
				}

				position = placeholder.Index + placeholder.Length;
			}

			if (position < words.Length)
			{
				parts.Add(Plain(words[position..], formatting));
			}

			return parts;
		}

		/// <summary>
		/// Swaps a removed unit for a sentinel at the same place;
		/// <see cref="PlaceAnchors"/> later turns the sentinels of the laid
		/// template into bookmarks.
		/// </summary>
		private void Remove(OpenXmlElement unit, Template owner, string id, string? item)
		{
			var placeholder = new OpenXmlUnknownElement("dcx", "removed", "urn:lornetec:create:assembly");
			unit.InsertBeforeSelf(placeholder);
			unit.Remove();
			// Only removals by the document's own template are anchored. A clause laid inside it
			// has another Id, so its removals are only cleaned up.
			if (owner.Id != template.Id)
			{
				// What a clause's own body removes gets no anchor; its sentinel
				// only goes at the end of the walk.
				_removedFromClauses.Add(placeholder);
				return;
			}

			// Removals are keyed by the first region of their run plus the item. For example,
			// region "b" in a run that starts with "a", removed for item "k2", is keyed
			// LogicPath.Of("a", "k2"), the same key a removed "a" gets for that item.
			_removed[placeholder] = LogicPath.Of(Runs.GetValueOrDefault(id, id), item);
		}

		/// <summary>
		/// Turns the sentinels into bookmarks: at the start of the paragraph or
		/// row after a removed group, at the end of the one before it, or in a
		/// fresh paragraph where it stood. Every sentinel is then removed; a
		/// table left with no rows goes, and a cell left with no paragraph gets
		/// an empty one.
		/// </summary>
		public Dictionary<string, AnchorPlacement> PlaceAnchors(Body body)
		{
			var placed = new Dictionary<string, AnchorPlacement>(StringComparer.Ordinal);
			// A sentinel can end up inside a unit that was removed later, and then it is no longer
			// under the body. Such sentinels get no anchor.
			var placeholders = _removed.Keys.Where(placeholder => placeholder.Ancestors<Body>().Any()).ToList();
			// Ids that are not numbers count as 0, and with no bookmarks at all the first id is 1.
			// For example, ids 3 and 7 give 8.
			var nextId = body.Descendants<BookmarkStart>()
				.Select(start => int.TryParse(start.Id?.Value, out var id) ? id : 0)
				.DefaultIfEmpty()
				.Max() + 1;
			var cells = new HashSet<Table>();

			foreach (var parent in placeholders.Select(placeholder => placeholder.Parent).Distinct().ToList())
			{
				var children = parent!.ChildElements.ToList();
				for (var index = 0; index < children.Count; index++)
				{
					// Anything that is neither a sentinel nor a region unit ends a group.
					if (!_removed.ContainsKey(children[index]) && DocumentAssembly.UnitRegionId(children[index], template) is null)
					{
						continue;
					}

					// A run of adjacent units gets one anchor, and only when every
					// unit in it was removed.
					var start = index;
					while (index + 1 < children.Count
						&& (_removed.ContainsKey(children[index + 1])
							|| DocumentAssembly.UnitRegionId(children[index + 1], template) is not null))
					{
						index++;
					}

					var group = children[start..(index + 1)];
					if (group.Any(member => !_removed.ContainsKey(member)))
					{
						continue;
					}

					// Every removed unit of a run was keyed by the run's first region, so the
					// first member's key stands for the whole group.
					var key = _removed[group[0]];
					var name = Anchor.Name(template.Id, key);
					var id = (nextId++).ToString(CultureInfo.InvariantCulture);

					if (parent is Table table)
					{
						if (index + 1 < children.Count && RowOf(children[index + 1]) is {} next)
						{
							// The next row takes the anchor at the start of its first cell.
							var paragraph = FirstCellParagraphs(next).First();
							var bookmarkStart = new BookmarkStart {Id = id, Name = name};
							var properties = paragraph.GetFirstChild<ParagraphProperties>();
							if (properties is not null)
							{
								// The bookmark goes after the paragraph properties, which must
								// stay the paragraph's first child.
								properties.InsertAfterSelf(bookmarkStart);
							}
							else
							{
								paragraph.PrependChild(bookmarkStart);
							}

							bookmarkStart.InsertAfterSelf(new BookmarkEnd {Id = id});
							placed[key] = new AnchorPlacement(name, "before");
						}
						else if (children.Take(start).Select(RowOf).LastOrDefault(row => row is not null) is {} previous)
						{
							// The last row before the group takes it at the end of
							// its first cell's last paragraph.
							var paragraph = FirstCellParagraphs(previous).Last();
							paragraph.Append(
								new BookmarkStart {Id = id, Name = name},
								new BookmarkEnd {Id = id});
							placed[key] = new AnchorPlacement(name, "after");
						}
						else
						{
							// No row is left around it: a paragraph of its own
							// before the table takes the anchor.
							table.InsertBeforeSelf(new Paragraph(
								new BookmarkStart {Id = id, Name = name},
								new BookmarkEnd {Id = id}));
							// The anchor paragraph already stands before this table, so the
							// empty-table cleanup must not add a second paragraph there.
							cells.Add(table);
							placed[key] = new AnchorPlacement(name, "in");
						}
					}
					else if (index + 1 < children.Count && children[index + 1] is Paragraph after)
					{
						var bookmarkStart = new BookmarkStart {Id = id, Name = name};
						var properties = after.GetFirstChild<ParagraphProperties>();
						if (properties is not null)
						{
							properties.InsertAfterSelf(bookmarkStart);
						}
						else
						{
							after.PrependChild(bookmarkStart);
						}

						bookmarkStart.InsertAfterSelf(new BookmarkEnd {Id = id});
						placed[key] = new AnchorPlacement(name, "before");
					}
					else if (start > 0 && children[start - 1] is Paragraph before)
					{
						before.Append(
							new BookmarkStart {Id = id, Name = name},
							new BookmarkEnd {Id = id});
						placed[key] = new AnchorPlacement(name, "after");
					}
					else
					{
						// No paragraph beside the group: a new one takes the
						// anchor where it stood.
						group[0].InsertBeforeSelf(new Paragraph(
							new BookmarkStart {Id = id, Name = name},
							new BookmarkEnd {Id = id}));
						placed[key] = new AnchorPlacement(name, "in");
					}
				}
			}

			// Word refuses an empty table or a cell without a paragraph.
			foreach (var placeholder in _removed.Keys.Concat(_removedFromClauses))
			{
				// The parent is read before the removal, since removing the sentinel detaches it.
				var parent = placeholder.Parent;
				placeholder.Remove();

				// Several sentinels can share one table. Once the first of them removes the table,
				// its Parent is null and the rest skip it.
				if (parent is Table table && !table.Elements<TableRow>().Any() && table.Parent is not null)
				{
					if (!cells.Contains(table))
					{
						table.InsertBeforeSelf(new Paragraph());
					}

					table.Remove();
				}
				else if (parent is TableCell cell && !cell.Elements<Paragraph>().Any() && !cell.Elements<Table>().Any())
				{
					cell.Append(new Paragraph());
				}
			}

			return placed;
		}

		/// <summary>The row an element is, or the first row inside a row-level SDT.</summary>
		private static TableRow? RowOf(OpenXmlElement child) => child switch
		{
			TableRow row => row,
			_ when child is SdtRow => child.Descendants<TableRow>().FirstOrDefault(),
			_ => null,
		};

		/// <summary>The paragraphs of a row's first cell - always at least one.</summary>
		private static IEnumerable<Paragraph> FirstCellParagraphs(TableRow row) =>
			row.Descendants<TableCell>().First().Elements<Paragraph>();

		/// <summary>A plain run in the given formatting.</summary>
		private static Run Plain(string text, RunProperties? formatting)
		{
			var run = new Run();
			if (formatting is not null)
			{
				run.Append(formatting.CloneNode(true));
			}

			// Spaces are preserved so that the leading and trailing blanks between joined pieces
			// survive.
			run.Append(new Text(text) {Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve});
			return run;
		}
	}
}
