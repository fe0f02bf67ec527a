/*
 * Holds a fixed set of ImportGist messages, each pairing a group word (place, condition, repeat,
 * question, clause or other), an ImportConfidence level, a wording for one item and a plural
 * wording whose {0} takes the count. Carried entries say what came across, Check entries ask for a
 * look at what came across, and Rebuild entries name markup left as it was for redoing.
 * HotDocsGrammar, for one, sets WorkedOut as a token's Gist for a call.
 */
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>What an import carried and what it left to the lawyer, worded for one and for several.</summary>
public static class MarkupGists
{
    /// <summary>
    /// Short aliases keep each declaration on one line; some entries spell out
    /// ImportConfidence.Carried or the place string instead, to the same effect.
    /// </summary>
    private const string Condition = "condition", Repeat = "repeat", Other = "other";
    private const ImportConfidence Rebuild = ImportConfidence.Rebuild, Check = ImportConfidence.Check, Carried = ImportConfidence.Carried;

    /// <summary>
    /// Places, Ruled, Wordings, Repeats and Comments are the Carried tallies; Ruled counts whole
    /// optional passages and Wordings counts in-text choices, both in the condition group.
    /// </summary>
    public static readonly ImportGist Places = new("place", ImportConfidence.Carried, "Carried 1 place to fill in", "Carried {0} places to fill in");
    public static readonly ImportGist Ruled = new(Condition, ImportConfidence.Carried, "Carried 1 optional passage", "Carried {0} optional passages");
    public static readonly ImportGist Wordings = new(Condition, ImportConfidence.Carried, "Carried 1 wording that changes with an answer, such as he or she", "Carried {0} wordings that change with an answer, such as he or she");
    public static readonly ImportGist Repeats = new(Repeat, ImportConfidence.Carried, "Carried 1 passage repeated for each item", "Carried {0} passages repeated for each item");
    public static readonly ImportGist Comments = new(Other, ImportConfidence.Carried, "Took out 1 note to the template's author", "Took out {0} notes to the template's author");

    /// <summary>
    /// Guessed is the only entry in the question group.
    /// </summary>
    public static readonly ImportGist Guessed = new("question", Check, "1 question's answer type was guessed: check it", "{0} questions' answer types were guessed: check them");
    /// <summary>
    /// RuleNotCarried is a Rebuild because the passage now always shows; WordingAsked is only a
    /// Check since the choice passes to the person filling it in.
    /// </summary>
    public static readonly ImportGist RuleNotCarried = new(Condition, Rebuild, "1 optional passage depends on something Create can't check, so it always shows: set when it shows", "{0} optional passages depend on something Create can't check, so they always show: set when each shows");
    public static readonly ImportGist WordingAsked = new(Condition, Check, "1 wording depends on something Create can't check, so the lawyer picks it: check the question", "{0} wordings depend on something Create can't check, so the lawyer picks them: check the questions");
    public static readonly ImportGist InSentence = new(Condition, Rebuild, "1 sentence changes with an answer: turn it into a choice", "{0} sentences change with an answer: turn each into a choice");
    /// <summary>
    /// Unmatched and Apart both leave the passage as it was: one for a passage not closed properly,
    /// the other for a start and end in different places.
    /// </summary>
    public static readonly ImportGist Unmatched = new(Condition, Rebuild, "1 optional passage isn't closed properly, so it was left as it was: fix it in Word", "{0} optional passages aren't closed properly, so they were left as they were: fix them in Word");
    public static readonly ImportGist Apart = new(Condition, Rebuild, "1 optional passage starts and ends in different places, so it was left as it was: mark it again in Word", "{0} optional passages start and end in different places, so they were left as they were: mark them again in Word");
    /// <summary>
    /// Table cases: a row not repeated per item goes in the repeat group, a row shown only
    /// sometimes in the condition group.
    /// </summary>
    public static readonly ImportGist RowNotRepeated = new(Repeat, Rebuild, "1 table didn't carry with a row for each item: mark it in Word", "{0} tables didn't carry with a row for each item: mark them in Word");
    public static readonly ImportGist RowRuled = new(Condition, Rebuild, "1 table row appears only sometimes: make the text in the row optional instead", "{0} table rows appear only sometimes: make the text in each row optional instead");
    public static readonly ImportGist Nested = new(Repeat, Rebuild, "1 list inside another list was left as it was: Create repeats one level", "{0} lists inside other lists were left as they were: Create repeats one level");
    /// <summary>
    /// FormatDropped and ChoiceWordDropped are Checks in the place group: the value still prints,
    /// only its formatting or choice word is lost.
    /// </summary>
    public static readonly ImportGist FormatDropped = new("place", Check, "1 answer printed in capitals, another case or in words prints as typed: check it", "{0} answers printed in capitals, another case or in words print as typed: check them");
    public static readonly ImportGist ChoiceWordDropped = new("place", Check, "1 answer printed as a word for each choice (him/her) prints the choice itself: check it", "{0} answers printed as a word for each choice (him/her) print the choice itself: check them");
    /// <summary>
    /// CutPlace is a Rebuild since the blank was left as it was.
    /// </summary>
    public static readonly ImportGist CutPlace = new("place", Rebuild, "1 blank runs across a tab or line break, so it was left as it was: mark it in Word", "{0} blanks run across a tab or line break, so they were left as they were: mark them in Word");
    public static readonly ImportGist Inserted = new("clause", Rebuild, "1 linked template was left as it was: add it as a clause and place it", "{0} linked templates were left as they were: add each as a clause and place it");
    public static readonly ImportGist Instruction = new(Other, Rebuild, "1 instruction Create can't follow was left as it was: rebuild what it does", "{0} instructions Create can't follow were left as they were: rebuild what they do");
    /// <summary>
    /// WorkedOutCarried and WorkedOut share the other group and differ only in confidence: the
    /// calculation came across as a worked-out answer, or was left as it was.
    /// </summary>
    public static readonly ImportGist WorkedOutCarried = new(Other, Carried, "Carried 1 calculation as a worked-out answer: check it", "Carried {0} calculations as worked-out answers: check them");

    public static readonly ImportGist WorkedOut = new(Other, Rebuild, "1 calculation (a count or a total) was left as it was: make it a worked-out answer", "{0} calculations (counts or totals) were left as they were: make them worked-out answers");
    /// <summary>
    /// DraftingNote and Figure are Checks on bracketed text.
    /// </summary>
    public static readonly ImportGist DraftingNote = new(Other, Check, "1 drafting note or optional passage in brackets: keep it, delete it, or make it optional", "{0} drafting notes or optional passages in brackets: keep, delete, or make each optional");
    public static readonly ImportGist Figure = new(Other, Check, "1 figure in brackets: make it a question if it varies", "{0} figures in brackets: make them questions if they vary");
}
