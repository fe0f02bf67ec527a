/*
 * Turns firm setting keys and their stored values into the words a lawyer sees. Label gives a
 * key's label, and Value gives the words for one of that key's values. Keys with no entry fall
 * back to the key itself, or to the value itself, or to "each lawyer's own" when the value is
 * null. Keys are matched case-sensitively, but values within one key are matched ignoring case.
 */
namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>The words in which firm defaults and their values are shown.</summary>
public static class FirmSettingWords
{
    // No firm default, and what having none means in a sentence.
    private const string LawyersOwn = "each lawyer's own";

    /// <summary>
    /// Shown as the default for settings whose unset state simply means nothing is configured, such
    /// as the matter list site.
    /// </summary>
    private const string None = "none";

    /// <summary>
    /// Builds a value-to-words lookup that ignores case, so "IMANAGE" and "imanage" both find
    /// "iManage Work". Two pairs whose values differ only by case would make ToDictionary throw
    /// when the class is first used.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Of(params (string, string)[] values) =>
        values.ToDictionary(value => value.Item1, value => value.Item2, StringComparer.OrdinalIgnoreCase);

    /// <summary>The name a firm default is shown by, or its key.</summary>
    public static string Label(string key) => Words.TryGetValue(key, out var word) ? word.Label : key;

    /// <summary>The words of one value of a firm default, or the value's own.</summary>
    public static string Value(string key, string? value)
        => Words.TryGetValue(key, out var word)
            ? (value is null ? word.Default : word.Values.GetValueOrDefault(value, value))
            : value ?? LawyersOwn;

    /// <summary>Whether a default has words of its own.</summary>
    public static bool Has(string key) => Words.ContainsKey(key);

    /// <summary>
    /// Maps each key to its label, to the words shown when the value is null (Default), and to the
    /// words for particular values. When Values is empty, as Of() gives, every value is shown
    /// exactly as stored. Keys are compared ordinally, so "Filing" falls through to the key-only
    /// behaviour of Label and Value.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Label, string Default,
        IReadOnlyDictionary<string, string> Values)> Words =
        new Dictionary<string, (string, string, IReadOnlyDictionary<string, string>)>(StringComparer.Ordinal)
        {
            // For example, Value("filing", null) gives "each lawyer's own", Value("filing",
            // "NetDocuments") gives "NetDocuments" through the case-insensitive lookup, and
            // Value("filing", "other") gives "other" unchanged.
            ["filing"] = (
                "File documents to", LawyersOwn, Of(
                    ("microsoft365", "Microsoft 365 (SharePoint)"), ("imanage", "iManage Work"),
                    ("netdocuments", "NetDocuments"), ("folder", "a network folder"),
                    ("demo", "Demo (this computer only)"))),
            ["filing.oneDrive"] = (
                "When a matter has no SharePoint folder", "file to the lawyer's own OneDrive",
                Of(("off", "refuse to file"))),
            ["filing.docId"] = (
                "Document number", "not stamped", Of(("on", "stamped when Create files"))),
            ["filing.docIdFormat"] = ("Document number format", "the DMS's own, such as DEV!424.1", Of()),
            ["filing.docIdPlacement"] = (
                "Where the document number goes", "the foot of every page", Of(
                    ("footer", "the foot of every page"),
                    ("footerNotFirst", "the foot of every page but the first"),
                    ("end", "the end of the document"), ("header", "the head of every page"),
                    ("headerNotFirst", "the head of every page but the first"))),
            ["filing.docIdStyle"] = ("Document number style", "the footer's style", Of()),
            ["filing.docIdOldStamps"] = (
                "Other tools' document numbers", "leave them", Of(
                    ("leave", "leave them"), ("replace", "replace each with Create's document number"),
                    ("remove", "remove them"))),
            ["filing.docIdOldStampFields"] = ("More fields to remove", None, Of()),
            ["matterList.site"] = ("Matter list site", None, Of()),
            ["matterList.list"] = ("Matter list name", None, Of()),
            ["directory.source"] = (
                "Read people from", LawyersOwn, Of(("entra", "Microsoft Entra"), ("activeDirectory", "Active Directory"))),
            ["directory.server"] = ("Active Directory server", "a domain controller of each computer's domain", Of()),
            ["directory.searchBase"] = ("Active Directory search base", "the whole domain", Of()),
            ["directory.admissionAttribute"] = ("Admission attribute", None, Of()),
            ["errorReports"] = (
                "Error reports", "on, unless a lawyer turns it off",
                Of(("on", "on for everyone"), ("off", "off for everyone"))),
            ["usageStatistics"] = (
                "Usage statistics", "on, unless a lawyer turns it off",
                Of(("on", "on for everyone"), ("off", "off for everyone"))),
            ["documentAnswers"] = (
                "Answers kept inside documents", "answers shown in the document", Of(
                    ("printed", "answers shown in the document, for everyone"),
                    ("all", "every answer, including ones not shown"), ("none", "none"))),
            ["firmLog.folder"] = ("Log location", "none, so nothing is recorded", Of()),
            ["firmLog.matters"] = (
                "Record the matter", "not recorded", Of(("on", "recorded"))),
            ["fourEyes"] = (
                "Who publishes", "owners publish directly",
                Of(("on", "someone else approves each one"))),
            ["seats"] = ("Who uses Lornetec Create", "my firm", Of(("one", "just me"))),
            ["filing.lawyersChoose"] = (
                "Lawyers may choose where they file", "off", Of(("on", "on"))),
            ["filing.name"] = ("Document names", "the template, then the first answer", Of()),
        };
}
