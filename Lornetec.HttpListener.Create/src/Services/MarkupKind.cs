namespace Lornetec.HttpListener.Create.Services;

// What a run of `{…}` text does to the document. Drives how the parser reads one run and
// how Drafting markup reads every kind at once.
public enum MarkupKind
{
    Field,      // {[amount]}
    If,         // {if …}
    ElseIf,     // {else if …}
    Else,       // {else}
    /// <summary>
    /// One End kind covers the if, repeat and clause closers, so the kind alone doesn't say which
    /// block closes.
    /// </summary>
    End,        // {end if} · {end repeat} · {end clause}
    Repeat,     // {repeat …}
    Clause,     // {clause …}
    Comment,    // {** note **}
    Choices,    // {Draft · Revised · Final}
    Other,      // {[!once]} and anything the parser doesn't name yet
}
