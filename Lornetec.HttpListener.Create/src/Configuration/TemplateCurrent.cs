namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>One template's <c>versions/current.json</c>: which version a creation uses by default and whether the
/// template has been taken down.</summary>
/// <remarks>
///   <para><c>status = "active"</c> means the template takes part in the library; <c>superseded</c> means there is
///   a newer one, named by <see cref="SupersededBy"/>. <see cref="SupersededBy"/> is nullable because not every
///   template has a successor.</para>
/// </remarks>
public sealed class TemplateCurrent
{
    /// <summary><c>active</c>, <c>superseded</c>, or another status, depending on what has been decided about the
    /// template. Defaults to <c>active</c> when the file leaves it out.</summary>
    public string Status { get; init; } = "active";

    /// <summary>The version that carries this template forward when <see cref="Status"/> is <c>superseded</c>; null
    /// otherwise.</summary>
    public string? SupersededBy { get; init; }

    /// <summary>What is currently published: that version's number.</summary>
    public required int Version { get; init; }
}
