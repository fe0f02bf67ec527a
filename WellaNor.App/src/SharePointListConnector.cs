using Lornetec.Dms.SharePoint;
using Lornetec.HttpListener.Create;
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Extensibility;
using Lornetec.HttpListener.Create.Sources;
using log4net;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Sites.Item.Lists.Item.Columns;
using Microsoft.Graph.Sites.Item.Lists.Item.Items;
using Microsoft.Graph.Sites.Item.Lists.Item.Items.Delta;
using Microsoft.Kiota.Abstractions.Serialization;

namespace WellaNor.App;

/// <summary>
/// The "SharePoint list" connector: matters are the items of a list on a SharePoint site,
/// read through Microsoft Graph, and Delta reports the changes since the last run.
/// </summary>
/// <remarks>
/// The site's id is looked up by its address on every read, so a site that can no longer
/// be found fails that read.
/// </remarks>
internal sealed class SharePointListConnector : IMatterConnector
{
	/// <summary>An id and its columns, as Graph lists them: deletions carry no fields.</summary>
	private sealed record Change(string Id, bool Deleted, IReadOnlyDictionary<string, object?> Fields);

	/// <summary>
	/// The SharePoint service for the <i>source's</i> own connection.
	/// </summary>
	private readonly Func<string?, ISharePointService> sharePoint;

	/// <summary>
	/// Throttles walks over the list's pages.
	/// </summary>
	private readonly GraphThrottle throttle;

	private readonly ConnectorDescriptor descriptor;

	private static readonly ILog log = LogManager.GetLogger(typeof(SharePointListConnector));

	/// <summary>
	/// These members are read from the lookup value of the column itself, so they need no projected
	/// column. They are matched case-insensitively.
	/// </summary>
	private static readonly HashSet<string> lookupMembers = new(StringComparer.OrdinalIgnoreCase)
	{
		"LookupValue", "Email", "Label", "TermGuid", "WssId", "Url", "Description",
	};

	public SharePointListConnector(Func<string?, ISharePointService> sharePoint, GraphThrottle? throttle = null)
	{
		this.sharePoint = sharePoint;
		this.throttle = throttle ?? new GraphThrottle();
		descriptor = new ConnectorDescriptor
		{
			System = System,
			Capability = "matters",
			Integration = "sharepoint-list",
			Label = "SharePoint list",
			Description = "Matters, clients and the firm's own matter fields from a list on a SharePoint site.",
			Provenance = "sharepoint",
			NeedsMicrosoft365 = true,
			Settings =
			[
				new ConnectorSetting("site", "Site address", "url", Required: true),
				new ConnectorSetting("list", "List name", "text", Required: true),
				new ConnectorSetting("connection", "Microsoft 365 organisation", "connection:microsoft365", Required: false),
			],
			KeyField = "the list item's id",
			DefaultMap = MatterSourceList.Migrated("https://x", "x", [])[0].Map,
			SupportsCustomFields = true,
			SupportsDiscovery = true,
		};
	}

	public string System => "sharepoint-list";
	public ConnectorDescriptor Descriptor => descriptor;

	public async Task<IReadOnlyList<SourceField>> DiscoverAsync(
		FirmMatterSource source, CancellationToken cancellationToken)
	{
		// A missing site, list or service for the connection all give the same unavailable
		// message.
		if (source is not { Site: { } site, List: { } list } || sharePoint(source.Connection) is not { } service)
		{
			throw new MatterSourceUnavailableException("The matter source needs a SharePoint site and list.");
		}
		GraphServiceClient? graph = await service.GetGraphClient().ConfigureAwait(false);
		if (graph is null)
		{
			throw new MatterSourceUnavailableException("Nobody is signed in to Microsoft 365 on this computer, so the list's columns cannot be read.");
		}

		// Each call disposes the client it was given, so none is shared between reads.
		using (graph)
		{
			string siteId = await SiteIdOf(graph, site, cancellationToken).ConfigureAwait(false);
			ColumnDefinitionCollectionResponse? columns = await graph.Sites[siteId].Lists[list].Columns
				.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
			List<SourceField> fields = [];
			// A column whose Hidden is unset counts as visible, and a column without a name cannot
			// be mapped.
			fields.AddRange((columns?.Value ?? [])
				.Where(column => column.Hidden != true && !string.IsNullOrEmpty(column.Name))
				.Select(column => new SourceField(column.Name!, column.DisplayName, TypeOf(column))));
			return fields;
		}
	}

	/// <summary>The SharePoint column type name for one Graph column.</summary>
	internal static string TypeOf(ColumnDefinition column) => column switch
	{
		{ Lookup: not null } => "lookup",
		{ PersonOrGroup: not null } => "person",
		{ Choice: not null } => "choice",
		{ Term: not null } => "term",
		{ Number: not null } or { Currency: not null } => "number",
		{ DateTime: not null } => "date",
		{ HyperlinkOrPicture: not null } => "hyperlink",
		{ Boolean: not null } => "boolean",
		_ => "text",
	};

	/// <summary>The Graph site id for one <c>https://host/path</c> address.</summary>
	private static async Task<string> SiteIdOf(GraphServiceClient graph, string siteUrl, CancellationToken cancellationToken)
	{
		// A relative or malformed address throws UriFormatException here, not the not-found
		// message.
		Uri uri = new(siteUrl);
		try
		{
			Site? site = await graph.Sites[uri.Host + ":" + uri.AbsolutePath.TrimEnd('/')].GetAsync(
				request => request.QueryParameters.Select = ["id"], cancellationToken).ConfigureAwait(false);
			// A reply with no site or no id counts as not found, just as a 404 does.
			return site?.Id ?? throw NotFound(siteUrl, null);
		}
		catch (Microsoft.Graph.Models.ODataErrors.ODataError error) when (error.ResponseStatusCode == 404)
		{
			throw NotFound(siteUrl, error);
		}
	}

	/// <summary>
	/// The site address that does not resolve, and the fix.
	/// </summary>
	/// <remarks>
	/// Raised for every caller of <see cref="SiteIdOf"/> — reading the matter list and
	/// reading its columns.
	/// </remarks>
	private static SyncProblemException NotFound(string siteUrl, Exception? inner) => new(
		$"Create could not find the SharePoint site {siteUrl} that the matter list is on. If the site has moved, your Create administrator can change it on the Matters page.", inner);

	public DmsLocation? FolderOf(string? value) => MatterRowContext.Microsoft365Folder(value);


	public async Task<MatterRead> ReadAsync(
		FirmMatterSource source, MatterFieldMap map, string? cursor, CancellationToken cancellationToken)
	{
		if (source is not { Site: { } site, List: { } list })
		{
			throw new MatterSourceUnavailableException("The matter source needs a SharePoint site and list.");
		}

		GraphServiceClient? graph = await sharePoint(source.Connection).GetGraphClient().ConfigureAwait(false);
		if (graph is null)
		{
			throw new MatterSourceUnavailableException("Nobody is signed in to Microsoft 365 on this computer, so there is no cached matter list to read.");
		}

		using (graph)
		{
			string siteId = await SiteIdOf(graph, site, cancellationToken).ConfigureAwait(false);
			ItemsRequestBuilder items = graph.Sites[siteId].Lists[list].Items;

			string[] columns = Columns(map);
			// A null cursor reads the whole list. Any other cursor is treated as a delta link.
			return await (cursor is null ? WholeAsync(items, columns, (id, fields) =>
				new SourceRow(MatterListItems.RowKey(site, list, id), fields), cancellationToken)
				: ChangesAsync(items, cursor, columns, list, (id, fields) =>
					new SourceRow(MatterListItems.RowKey(site, list, id), fields), cancellationToken)).ConfigureAwait(false);
		}
	}

	/// <summary>Every column a map reads, once: a lookup's own column and, for a field of it, the projected one.</summary>
	internal static string[] Columns(MatterFieldMap map) =>
		[.. map.Reads.SelectMany(IEnumerable<string> (read) => read.Field switch
		{
			null => [read.Column],
			"LookupId" => [read.Column, read.Column + "LookupId"],
			var member when lookupMembers.Contains(member) => [read.Column],
			_ => [read.Column, read.Column + "_x003a_" + read.Field],
		}).Distinct(StringComparer.Ordinal)];

	/// <summary>Only the items that changed since the cursor.</summary>
	private async Task<MatterRead> ChangesAsync(
		ItemsRequestBuilder items, string link, string[] columns, string listName,
		Func<string, IReadOnlyDictionary<string, object?>, SourceRow> rowOf, CancellationToken cancellationToken)
	{
		List<Change> changes = [];
		(bool complete, string? delta) = await GetChangesAsync(items, link, columns, changes.AddRange, cancellationToken).ConfigureAwait(false);
		// Nothing has been returned yet, since every page is gathered into changes first, so
		// throwing here leaves the previous cursor and matters.json as they were.
		if (!complete || delta is null)
		{
			throw new InvalidOperationException($"The matter list '{listName}''s changes did not end; matters.json is kept as it was.");
		}

		// Changed rows that name no column of the map cannot be read, so the run stops
		// rather than record them without their fields.
		List<Change> relevant = [.. changes.Where(change => !change.Deleted)];
		// Fields also holds derived "name:field" keys, but only the raw column names of the map
		// are matched here. A batch made only of deletions passes this check.
		if (relevant.Count > 0 && !relevant.Any(change => change.Fields.Keys.Any(columns.Contains)))
		{
			throw new InvalidOperationException($"The matter list '{listName}' gave {relevant.Count} changed rows and none of their columns; matters.json is kept as it was.");
		}
		List<SourceChange> changed = [];
		// A deletion still gets its row key from the id, but carries a null row. Its fields are
		// always empty.
		changed.AddRange(changes.Select(change => new SourceChange(
			rowOf(change.Id, change.Fields).Key, change.Deleted ? null : rowOf(change.Id, change.Fields))));
		return MatterRead.Since(changed, delta);
	}

	/// <summary>
	/// The list's changes since a delta link, or all of its items without one.
	/// </summary>
	/// <remarks>
	/// The new delta link is only given when every page was read.
	/// </remarks>
	/// <param name="link">The delta link of the last run, or null.</param>
	/// <param name="take">Takes the changes of each page.</param>
	private async Task<(bool complete, string? delta)> GetChangesAsync(
		ItemsRequestBuilder items, string? link, string[] columns, Action<List<Change>> take, CancellationToken cancellationToken)
	{
		BaseDeltaFunctionResponse? last = null;
		bool complete = await GraphPages.EachAsync(
			token => link is null
				? items.Delta.GetAsDeltaGetResponseAsync(request =>
				{
					request.QueryParameters.Top = 5000;
					// The deleted facet is what marks an item as removed, so it must be selected
					// alongside the id.
					request.QueryParameters.Select = ["id", "deleted"];
					request.QueryParameters.Expand = ["fields($select=" + string.Join(',', columns) + ")"];
				}, token)
				: items.Delta.WithUrl(link).GetAsDeltaGetResponseAsync(cancellationToken: token),
			(next, token) => items.Delta.WithUrl(next).GetAsDeltaGetResponseAsync(cancellationToken: token),
			page => page.OdataNextLink,
			page =>
			{
				// Graph gives the delta link only on the last page, so only the latest page is
				// kept.
				last = page;
				List<ListItem> items = page.Value ?? [];
				take(
					[
						.. items
							.Where(item => item.Id is not null)
							.Select(item => new Change(item.Id!, item.Deleted is not null,
								item.Deleted is null ? Fields(item) : new Dictionary<string, object?>())),
					]);
				return items.Count;
			},
			500_000, "changes to the SharePoint matter list", throttle, cancellationToken).ConfigureAwait(false);
		// The new delta link is kept only when every page was read, so a run cut short returns no
		// link and ChangesAsync refuses it instead of advancing past unread changes.
		return (complete, complete ? last?.OdataDeltaLink : null);
	}

	/// <summary>All the rows of a list, read through the delta function so that the next run has its delta link.</summary>
	private async Task<MatterRead> WholeAsync(
		ItemsRequestBuilder items, string[] columns,
		Func<string, IReadOnlyDictionary<string, object?>, SourceRow> rowOf, CancellationToken cancellationToken)
	{
		List<SourceRow> rows = [];
		(bool complete, string? delta) = await GetChangesAsync(items, null, columns,
			changes => rows.AddRange(changes.Where(change => !change.Deleted).Select(change => rowOf(change.Id, change.Fields))),
			cancellationToken).ConfigureAwait(false);
		return MatterRead.Whole(rows, complete, delta);
	}

	/// <summary>
	/// The item's fields as .NET values.
	/// </summary>
	/// <remarks>
	/// A <c>nameLookupId</c> column is also given as <c>name:LookupId</c>, and a projected
	/// <c>name_x003a_field</c> column as <c>name:field</c>, unless that name is already taken.
	/// </remarks>
	internal static Dictionary<string, object?> Fields(ListItem item)
	{
		// Graph returns list columns only as additional data, so each value is converted from its
		// untyped form.
		Dictionary<string, object?> fields = (item.Fields?.AdditionalData ?? new Dictionary<string, object?>())
			.ToDictionary(field => field.Key, field => (object?)UntypedValue(field.Value));
		// The loop runs over a copy, because adding to the dictionary while enumerating it would
		// throw.
		foreach ((string name, object? value) in fields.ToList())
		{
			// The length check stops a column named exactly "LookupId" from becoming ":LookupId".
			// TryAdd lets a real column of the same name win.
			if (name.Length > "LookupId".Length && name.EndsWith("LookupId", StringComparison.Ordinal))
			{
				fields.TryAdd(name[..^"LookupId".Length] + ":LookupId", value);
			}
			else if (name.IndexOf("_x003a_", StringComparison.Ordinal) is > 0 and var marker)
			{
				fields.TryAdd(name[..marker] + ":" + name[(marker + "_x003a_".Length)..], value);
			}
		}
		return fields;
	}

	/// <summary>A Graph value as the matching .NET value.</summary>
	private static object? UntypedValue(object? value) => value switch
	{
		UntypedString text => text.GetValue(),
		UntypedObject members => members.GetValue().ToDictionary(member => member.Key, member => UntypedValue(member.Value)),
		UntypedInteger number => number.GetValue(),
		UntypedLong number => number.GetValue(),
		UntypedDouble number => number.GetValue(),
		UntypedFloat number => number.GetValue(),
		UntypedDecimal number => number.GetValue(),
		UntypedBoolean truth => truth.GetValue(),
		UntypedArray items => items.GetValue().Select(UntypedValue).ToList(),
		UntypedNull => null,
		var unknown => unknown,
	};
}
