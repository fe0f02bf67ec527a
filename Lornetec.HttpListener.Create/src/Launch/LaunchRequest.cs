using System;
using System.Collections.Generic;
using System.Linq;

namespace Lornetec.HttpListener.Create.Launch;

/// <summary>How a launch's own command line becomes Create's.</summary>
public static class LaunchRequest
{
  /// <summary>Known command-line flags, with the link each means.</summary>
  private static readonly IReadOnlyDictionary<string, string> Flags =
    new Dictionary<string, string>(StringComparer.Ordinal)
    {
      ["--settings"] = "wellanor://settings",
      ["--template-library"] = "wellanor://template-library"
    };

  /// <summary>A command line made only of known flags becomes the matching single link argument.</summary>
  /// <param name="args">The process command line.</param>
  public static string[] AsLink(string[] args)
  {
    // An empty command line, or any argument that is not a known flag, leaves args untouched.
    // Flags compare ordinally, so "--Settings" is unknown.
    if (args.Length == 0 || !args.All(Flags.ContainsKey))
      return args;

    // When both flags are given, Parse's order decides, and settings wins over the template
    // library.
    LaunchTarget target = Parse(string.Join(' ', args));

    return target switch
    {
      LaunchTarget.Settings => [Flags["--settings"]],
      LaunchTarget.TemplateLibrary => [Flags["--template-library"]],
      _ => args
    };
  }

  /// <summary>What a launch asks for at start.</summary>
  /// <param name="launch">A launch value that may name a target, or be empty.</param>
  /// <param name="claimFirstRun">Claims the first run, returning <see langword="true"/> when it is the first run.</param>
  /// <returns>The target, or <see langword="null"/> when the launch is empty and the first run was not claimed.</returns>
  public static LaunchTarget? AtStart(string? launch, Func<bool> claimFirstRun)
  {
    if (string.IsNullOrWhiteSpace(launch) || IsPaneStart(launch))
    {
      // The first run is claimed only for an empty launch or a pane start. A launch naming a
      // target never uses up the first run.
      if (claimFirstRun())
        return LaunchTarget.GetStarted;

      // Once the first run is claimed, an empty launch asks for nothing and a pane start opens
      // settings.
      return string.IsNullOrWhiteSpace(launch) ? null : LaunchTarget.Settings;
    }

    return Parse(launch);
  }

  /// <summary>Whether the launch is the pane starting, rather than an instruction aimed at a running copy.</summary>
  private static bool IsPaneStart(string launch) =>
    launch.Contains("://start", StringComparison.OrdinalIgnoreCase);

  /// <summary>Reads what a launch value is asking of Create.</summary>
  /// <param name="launch">The normalised item · id value Office hands a button's template.</param>
  /// <returns>The instruction; <see cref="LaunchTarget.Running"/> when the launch names none.</returns>
  public static LaunchTarget Parse(string? launch)
  {
    if (string.IsNullOrWhiteSpace(launch))
      return LaunchTarget.Running;

    // This is checked before the others because the start link's query could hold text those
    // checks match, such as a name containing "://settings".
    if (launch.Contains(ImanageStartLink.Scheme, StringComparison.OrdinalIgnoreCase))
      return LaunchTarget.NewFromImanage;

    // Guided first-run deep links: exact-path match first.
    if (launch.Contains("://settings/start", StringComparison.OrdinalIgnoreCase))
      return LaunchTarget.GetStarted;

    // This also catches "://start", so a pane start passed to Parse directly opens settings. The
    // "--" flags match case-sensitively, while the "://" forms ignore case.
    if (
      launch.Contains("--settings", StringComparison.Ordinal)
      || launch.Contains("://settings", StringComparison.OrdinalIgnoreCase)
      || IsPaneStart(launch)
    )
      return LaunchTarget.Settings;

    if (
      launch.Contains("--template-library", StringComparison.Ordinal)
      || launch.Contains("://template-library", StringComparison.OrdinalIgnoreCase)
    )
      return LaunchTarget.TemplateLibrary;

    // Any other value, including an unrecognised link, is read as a plain running launch.
    return LaunchTarget.Running;
  }
}
