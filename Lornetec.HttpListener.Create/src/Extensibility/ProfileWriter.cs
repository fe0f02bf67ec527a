using System.Collections.Generic;

namespace Lornetec.HttpListener.Create.Extensibility;

/// <summary>
/// One of the places that keeps a copy of a firm's structured client and matter information — typically
/// its practice-management system.
/// </summary>
/// <param name="System">A stable short name for this profile source, such as "clio".</param>
/// <param name="WritableFields">
/// The profile fields the source may be written to, as placeholder field names.
/// </param>
/// <param name="Prefixes">
/// Placeholder prefixes this profile recognises, such as "contact" for "contact.name".
/// </param>
public sealed record ProfileWriter(
    string System,
    IReadOnlyList<string> WritableFields,
    IReadOnlyCollection<string> Prefixes) : IProfileWriter;
