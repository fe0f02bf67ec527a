namespace Lornetec.HttpListener.Create.Controllers;

using Microsoft.AspNetCore.Mvc;

/// <summary>
/// What clauses-from-documents is doing for this firm, as far as can be seen.
/// </summary>
/// <remarks>
/// Two facts, and they are not the same fact. On is the firm's setting. Refusal is the library's,
/// asked only when the caller asked for the check.
/// </remarks>
public sealed record ProposalsStatus(bool On, string? Refusal);

/// <summary>
/// What Create reads out of a selected wording, before anything is written.
/// </summary>
public sealed record ProposalRead(string Preview, string? Name, ProposalLike? Like);

/// <summary>The clause already in the library that a selection is nearest to.</summary>
/// <remarks>Similarity is how near, rounded to two places.</remarks>
public sealed record ProposalLike(string Id, string Name, double Similarity);
