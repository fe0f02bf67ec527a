namespace Lornetec.CDiff;

/// <summary>
/// Text differences by longest common substring: a suffix automaton of the first text finds the longest stretch
/// the second text shares with it; that stretch is kept and the parts before and after it are compared the same way.
/// </summary>
public static class SuffixAutomaton
{
    /// <summary>The edit script turning <paramref name="a"/> into <paramref name="b"/>: kept stretches as
    /// <see cref="Equal"/>, and what lies between them as one <see cref="DelIns"/>.</summary>
    public static EditScript BasicDiffExtended(string a, string b)
    {
        var cells = new List<EditScript.Cell>();
        Diff(a.AsMemory(), b.AsMemory(), cells);
        return new EditScript(cells);
    }

    private static void Diff(ReadOnlyMemory<char> a, ReadOnlyMemory<char> b, List<EditScript.Cell> cells)
    {
        if (a.Length == 0 && b.Length == 0)
        {
            return;
        }
        var (start, other, length) = a.Length == 0 || b.Length == 0 ? (0, 0, 0) : Longest(a.Span, b.Span);
        if (length == 0)
        {
            cells.Add(new EditScript.Cell(new DelIns(a, b)));
            return;
        }
        Diff(a[..start], b[..other], cells);
        cells.Add(new EditScript.Cell(new Equal(a.Slice(start, length))));
        Diff(a[(start + length)..], b[(other + length)..], cells);
    }

    /// <summary>The longest substring of <paramref name="b"/> that <paramref name="a"/> has: where it starts in each, and its length.</summary>
    private static (int Start, int Other, int Length) Longest(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
    {
        // The automaton: each state's longest length, suffix link, transitions and the first end position in a.
        var length = new List<int> { 0 };
        var link = new List<int> { -1 };
        var end = new List<int> { -1 };
        var next = new List<Dictionary<char, int>> { new() };
        int last = 0;
        for (int i = 0; i < a.Length; i++)
        {
            char c = a[i];
            int current = length.Count;
            length.Add(length[last] + 1); link.Add(0); end.Add(i); next.Add(new());
            int p = last;
            while (p != -1 && !next[p].ContainsKey(c))
            {
                next[p][c] = current;
                p = link[p];
            }
            if (p != -1)
            {
                int q = next[p][c];
                if (length[p] + 1 == length[q])
                {
                    link[current] = q;
                }
                else
                {
                    int clone = length.Count;
                    length.Add(length[p] + 1); link.Add(link[q]); end.Add(end[q]); next.Add(new(next[q]));
                    while (p != -1 && next[p].TryGetValue(c, out int to) && to == q)
                    {
                        next[p][c] = clone;
                        p = link[p];
                    }
                    link[q] = clone;
                    link[current] = clone;
                }
            }
            last = current;
        }

        int state = 0, matched = 0, best = 0, bestEndA = 0, bestEndB = 0;
        for (int j = 0; j < b.Length; j++)
        {
            char c = b[j];
            while (state != 0 && !next[state].ContainsKey(c))
            {
                state = link[state];
                matched = length[state];
            }
            if (next[state].TryGetValue(c, out int to))
            {
                state = to;
                matched++;
            }
            if (matched > best)
            {
                best = matched;
                bestEndA = end[state];
                bestEndB = j;
            }
        }
        return (bestEndA - best + 1, bestEndB - best + 1, best);
    }
}
