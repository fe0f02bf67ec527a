using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Sources;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace WellaNor.App
{
    public static class MatterListItems
    {
        /// <summary>
        /// Columns read for one matter.
        /// </summary>
        public static readonly string[] Columns =
            ["Title", "Description", "ClientName", "ClientNumber", "PracticeArea", "Reference", "FolderUrl"];

        /// <summary>
        /// Column: Organisation, added only when there are firm connections.
        /// </summary>
        public const string OrganisationColumn = "Organisation";

        /// <summary>
        /// Source name that prefixes item keys.
        /// </summary>
        public const string Source = "sharepoint-list";

        /// <summary>
        /// Columns with Organisation appended when there are firm connections, else the same columns
        /// </summary>
        public static string[] ColumnsFor(IReadOnlyList<FirmConnection> connections)
            => connections.Count > 0 ? [.. Columns, OrganisationColumn] : Columns;

        /// Key for one item
        public static string Key(string site, string list, string itemId)
            => MatterIds.Keyed(Source, RowKey(site, list, itemId));

        /// <summary>Short hash of the trimmed, lower-cased site and list, followed by the item id</summary>
        public static string RowKey(string site, string list, string itemId)
            => KeyOf(site, list) + "/" + itemId;

        static string KeyOf(string a, string b)
        {
            var key = a.Trim().TrimEnd('/').ToLowerInvariant() + "|" + b.Trim().ToLowerInvariant();
            // Keeps the first 8 hex digits, 4 bytes of the SHA-256, so keys stay short.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 8);
        }

        /// <summary>
        /// Maps a list item's fields to a matter, with the source prefix stripped from the key
        /// </summary>
        public static MatterRecord ToMatter(
            IReadOnlyDictionary<string, object> fields,
            IReadOnlyList<FirmConnection>       connections = null,
            string                              key         = null)
        {
            // Only the first migrated source's map and row context are used. Null connections
            // count as none.
            var source = MatterSourceList.Migrated("https://list.example", "list", connections ?? [])[0];
            // "sharepoint-list:" is stripped only on an exact, case-sensitive prefix:
            // "sharepoint-list:ab12cd34/7" gives "ab12cd34/7". Other keys and null pass through
            // unchanged.
            var id     = key is not null && key.StartsWith(Source + ":", StringComparison.Ordinal)
                ? key.Substring(Source.Length + 1) : key;

            return MatterFieldMap.Parse(source.Map).ToMatter(
                new SourceRow(id, fields),
                MatterRowContext.For(source, connections ?? []));
        }
    }
}
