using System.Collections;

namespace Lornetec.CDiff;

/// <summary>The ordered steps that turn one text into another.</summary>
public sealed class EditScript(IReadOnlyList<EditScript.Cell> cells) : IReadOnlyList<EditScript.Cell>
{
    /// <summary>One step, in order.</summary>
    public readonly record struct Cell(Edit Value);

    public Cell this[int index] => cells[index];

    public int Count => cells.Count;

    public IEnumerator<Cell> GetEnumerator() => cells.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
