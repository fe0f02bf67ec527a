using System;
using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// What one person left aside as a draft of a template in a team library: who, when, and the files as
/// they found them — which is all that is needed to refuse publishing that draft over what someone in
/// the team has revised since.
/// </summary>
/// <param name="By">The name of the person the draft belongs to in this firm.</param>
/// <param name="At">When the draft was left aside.</param>
/// <param name="Files">The template, then its background files, as they were when they were left aside.</param>
public sealed record LibraryDraftSaved(string By, DateTimeOffset At, IReadOnlyList<string> Files);
