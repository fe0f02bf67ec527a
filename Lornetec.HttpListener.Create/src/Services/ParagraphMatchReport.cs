/*
 * Immutable record bundling paragraph match results with their category tallies and a More count.
 */
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Services;

public sealed record ParagraphMatchReport(
    IReadOnlyList<ParagraphMatchResult> Candidates,
    ParagraphMatchCounts Counts,
    int More);
