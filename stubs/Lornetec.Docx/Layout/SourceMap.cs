// Stand-in for the maker's Word layout engine (Lornetec.Docx.Layout): ties laid runs back to the paragraph text
// they came from.
using System.Runtime.CompilerServices;
using Lornetec.Docx.Layout.Engine;

namespace Lornetec.Docx.Layout;

public sealed class SourceMap
{
    private readonly ConditionalWeakTable<RunFrame, IReadOnlyList<SourceMapping>> _mappings = new();

    internal void Add(RunFrame run, IReadOnlyList<SourceMapping> mappings) => _mappings.AddOrUpdate(run, mappings);

    /// <summary>The stretches of the run's text that come from a paragraph's text; none for a run not recorded.</summary>
    public IReadOnlyList<SourceMapping> MappingsOf(RunFrame run) =>
        _mappings.TryGetValue(run, out var mappings) ? mappings : [];
}

/// <summary><paramref name="Length"/> characters of a run from <paramref name="TextStart"/> on stand at <paramref name="SourcePosition"/> on.</summary>
public sealed record SourceMapping(int TextStart, int Length, SourcePosition SourcePosition);

/// <summary>An offset in the text of the paragraph with the given w14:paraId (null where it has none).</summary>
public sealed record SourcePosition(string? ParaId, int Offset);
