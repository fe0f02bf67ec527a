using log4net;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>The template formats Create can import, in the order they were registered, which is the order they are asked.</summary>
public sealed class TemplateImporterRegistry(IReadOnlyList<ITemplateImporter> importers)
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(TemplateImporterRegistry));

    public IReadOnlyList<ITemplateImporter> Importers { get; } = importers;

    /// <summary>The importer named by <paramref name="importerId"/> when one is; otherwise the first that recognises the file.</summary>
    public ITemplateImporter? For(string fileName, ReadOnlySpan<byte> head, string? importerId)
    {
        if (importerId is not null)
        {
            return Importers.FirstOrDefault(importer => importer.Id == importerId);
        }
        foreach (var importer in Importers)
        {
            if (importer.CanImport(fileName, head))
            {
                return importer;
            }
        }
        return null;
    }

    /// <summary>Every importer that recognises the file and can read it, with its assessment, best score first (registration order among equals).</summary>
    public IReadOnlyList<RankedImporter> Ranked(string fileName, byte[] bytes, ImportContext context)
    {
        var ranked = new List<RankedImporter>();
        foreach (var importer in Importers.Where(importer => importer.CanImport(fileName, bytes.AsSpan(0, Math.Min(bytes.Length, 8)))))
        {
            try
            {
                using var source = new MemoryStream(bytes, writable: false);
                ranked.Add(new RankedImporter(importer, importer.Assess(source, context)));
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                Log.Info($"{importer.Id} could not read {fileName}: {failure.Message}");
            }
        }
        return [.. ranked.OrderByDescending(scored => scored.Assessment.Score)];
    }
}

/// <summary>An importer that can read a file, and how much of it it brings across.</summary>
public sealed record RankedImporter(ITemplateImporter Importer, ImportAssessment Assessment);
