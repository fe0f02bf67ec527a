using System.Text.Json;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Sources
{
    /// <summary>
    /// The matters a JSON file lists. The file is read through a snapshot, so
    /// searches and lookups all work from the same rows.
    /// </summary>
    public sealed class FileMatterSource : IMatterSource
    {
        private readonly string _path;
        private readonly FileSnapshot<Indexed> _matters;

        public FileMatterSource(string path, string label)
        {
            _path = path;
            Label = label;
            // The index is rebuilt from a fresh Read each time the snapshot takes a new copy of
            // the file, so lookups never see rows from two different reads.
            _matters = new FileSnapshot<Indexed>(() => new Indexed(Read()), path);
        }

        public string Label { get; }

        /// <summary>
        /// The rows a search box would keep.
        /// </summary>
        public IReadOnlyList<MatterRecord> Search(string query)
        {
            return RecordSearch.Matching(_matters.Value.All, query);
        }

        public IReadOnlyList<MatterRecord> Ranked(string query, IReadOnlySet<string> recent)
        {
            return RecordSearch.Ranked(_matters.Value.All, query, recent);
        }

        /// <summary>
        /// The row it belongs to. Found by its own id, then by a number-derived id
        /// the row once had, then by any of its former ids, so an old record still
        /// finds its matter. Without an id, the first row that has none.
        /// </summary>
        public MatterRecord? Find(string? id)
        {
            // Ids are matched case-sensitively through the ordinal index. A null id skips the
            // index and returns the first row with no id, or null if every row has one.
            return id is not null
                ? _matters.Value.ById.GetValueOrDefault(id)
                : _matters.Value.All.FirstOrDefault(matter => matter.Id is null);
        }

        /// <summary>
        /// Returns an empty list when the file does not exist.
        /// </summary>
        private IReadOnlyList<MatterRecord> Read()
        {
            if (!File.Exists(_path))
            {
                return Array.Empty<MatterRecord>();
            }

            var json = AtomicFile.ReadAllText(_path);
            // A file holding only JSON null deserializes to null and is treated as having no rows.
            return JsonSerializer.Deserialize<List<MatterRecord>>(json, CreateJson.Options)
                ?? new List<MatterRecord>();
        }

        /// <summary>Built once the snapshot lands, not on every read of <see cref="Find"/>.</summary>
        private sealed class Indexed
        {
            public Indexed(IReadOnlyList<MatterRecord> all)
            {
                All = all;
                foreach (var matter in all)
                {
                    if (matter.Id is not null)
                    {
                        // Own ids go in first, so another row's former or derived id never
                        // displaces them. If two rows share an id, the earlier row in the file
                        // keeps it.
                        ById.TryAdd(matter.Id, matter);
                    }
                }

                // A row that once went by the id derived from its number answers
                // under it ahead of other former ids.
                foreach (var matter in all.Where(
                             matter => matter.Number is not null
                                       && matter.FormerIds.Contains(MatterIds.Derived(matter.Number))))
                {
                    // The Number is known to be non-null here because of the filter above.
                    ById.TryAdd(MatterIds.Derived(matter.Number!), matter);
                }

                foreach (var matter in all)
                {
                    foreach (var former in matter.FormerIds)
                    {
                        // Former ids come last and only fill gaps, so when several rows claim the
                        // same former id, the earliest row gets it.
                        ById.TryAdd(former, matter);
                    }
                }
            }

            public Dictionary<string, MatterRecord> ById { get; } = new(StringComparer.Ordinal);

            public IReadOnlyList<MatterRecord> All { get; }
        }
    }
}
