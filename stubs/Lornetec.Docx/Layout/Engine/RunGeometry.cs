// Stand-in for the maker's Word layout engine (Lornetec.Docx.Layout.Engine): where each character of a laid run
// stands. The stand-in's layout gives every character of a run the same advance, so the edges are exact.
using Lornetec.Docx.Layout.Fonts;

namespace Lornetec.Docx.Layout.Engine;

public sealed class RunGeometry : IDisposable
{
    public RunGeometry(SystemFontEnvironment? fonts)
    {
    }

    /// <summary>The x of each character's left edge, and after them the run's right edge: Text.Length + 1 values.</summary>
    public CharacterBoundaries CharacterBoundaries(RunFrame run)
    {
        var advance = run.Text.Length == 0 ? 0 : run.Bounds.Width / run.Text.Length;
        return new([.. Enumerable.Range(0, run.Text.Length + 1).Select(i => run.Bounds.X + i * advance)], false);
    }

    public void Dispose()
    {
    }
}

public sealed record CharacterBoundaries(IReadOnlyList<double> Boundaries, bool IsApproximate);
