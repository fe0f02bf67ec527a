using System;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// Whether a template has to be approved by someone other than the person who made the draft of it;
/// and who two records are the same person by.  The gate lives here so that it can be tested with no
/// library and no browser behind it.
/// </summary>
public static class FourEyes
{
  /// <summary>
  /// True if the setting turns the rule on — the library's own policy says so, or an override does.
  /// Absent, or anything but 'on', leaves publishing as it is today.
  /// </summary>
  public static bool On(ICreateSettings settings)
  {
    var source = settings.SourceOf("fourEyes");

    // Only a value coming from policy or an override counts. An 'on' set any other way leaves the
    // rule off.
    return (source is SettingSource.Policy or SettingSource.Firm
      && string.Equals(settings.Get("fourEyes")?.Trim(), "on", StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// The same person, where the library can tell two records are: the same id, and failing that the
  /// same name.
  /// </summary>
  public static bool Same(LibraryPerson a, LibraryPerson b)
  {
    // Ids are compared first. Two records with different ids still count as the same person when
    // their names match.
    if (Key(a.Id) is { } idA && idA == Key(b.Id))
      return true;

    return Key(a.Name) is { } nameA && nameA == Key(b.Name);
  }

  /// <summary>
  /// A blank value becomes null, so two blank ids or names never make a match. Otherwise the
  /// comparison ignores case and surrounding space.
  /// </summary>
  private static string? Key(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();
}
