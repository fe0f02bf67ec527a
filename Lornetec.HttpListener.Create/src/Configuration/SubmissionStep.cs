/*
 * One dated action, with the person who took it and an optional id and note.
 */
using System;

namespace Lornetec.HttpListener.Create.Configuration;

public sealed record class SubmissionStep(
    DateTimeOffset At,
    string By,
    string? ById = null,
    string? Note = null)
{
    public LibraryPerson Person => new(By, ById);
}
