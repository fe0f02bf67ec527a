using System;
using System.Collections.Generic;
using Lornetec.HttpListener.Create.Extensibility;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// Create's own view of where templates are taken from: what there is, where it came from, and whether
/// it is what this copy has installed.  Built from ids and versions the source has already settled, so
/// it can be called wherever a method list is — most of all during dependency injection, which is why
/// <see cref="TemplateMethod"/> holds an instance of this and not which folder it is in.
/// </summary>
public interface ITemplateLibrary
{
  /// <summary>Where the library is, as the browser names it.</summary>
  string Root { get; }

  /// <summary>The templates the library has, in no particular order.</summary>
  IReadOnlyList<string> Ids { get; }

  /// <summary>
  /// The template as Create should use it, or null where the library has none.  When the library lacks
  /// the version this copy has installed, that version is what is given, and the same thing asked again
  /// after a <see cref="Refresh"/> is answered from the record of it taken then, not from the library —
  /// which at that moment does not have it at all.
  /// </summary>
  Template? Find(string id);

  /// <summary>The same, for a version named.  What came in with a document already rendered is asked this way.</summary>
  Template? Find(string id, int version);

  /// <summary>The versions the library has of a template — empty where the library has none of it.</summary>
  IReadOnlyList<int> Versions(string id);

  /// <summary>
  /// If what this copy has installed as a template's latest version is a draft of it, the one in the
  /// library that has displaced it; null where it is the library's copy, or where nothing has been put in
  /// the library for it yet.
  /// </summary>
  public string? SupersededBy(string id) => null;

  /// <summary>
  /// Picks up anything changed outside Create — a file moving on a share, the whole library being switched.
  /// Updates <see cref="Ids"/>, the versions <see cref="Versions"/> reads from, and what <see cref="Find"/>
  /// answers; an asynchronous reader finishes in the background and <see cref="Changed"/> is raised when
  /// the in-memory view has caught up, so a caller that wants to see a change does so then.
  /// </summary>
  void Refresh();

  /// <summary>
  /// Raised once per refresh that found something different — never for every timer tick that read the
  /// same library.
  /// </summary>
  public event Action Changed
  {
    // With these default accessors a handler is dropped, so an implementation that does not
    // override the event never raises Changed to anyone.
    add { }
    // Removing is likewise a no-op, so it is harmless for a handler that was never kept.
    remove { }
  }

  /// <summary>
  /// What the library has recorded of who owns the templates in it; null where the library has no such
  /// record.
  /// </summary>
  public LibraryIdentity? Identity => null;

  /// <summary>
  /// True while the library is still being read in the background — so a method list or a Designer page
  /// that reads before this is false may be looking at the library half-built, not at its actual content.
  /// </summary>
  public bool Reading => false;
}
