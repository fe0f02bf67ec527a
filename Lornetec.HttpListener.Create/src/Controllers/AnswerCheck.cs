/*
 * Wraps a read-only list of answer problems in one immutable record.
 */
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

public sealed record AnswerCheck(
    IReadOnlyList<Services.AnswerProblem> Problems
);
