using System.Text.Json;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Configuration;

/// <summary>
/// Which library a library is, as the library itself says.
/// </summary>
/// <remarks>
/// The folder's name cannot tell libraries apart, since two libraries can pick the same one;
/// the number this file holds can.
/// </remarks>
public sealed record LibraryIdentity
{
	/// <summary>Its name inside its folder.</summary>
	public const string File = "library.json";

	/// <summary>Always set: a recorded library is one that has one.</summary>
	public required Guid LibraryId { get; init; }

	/// <summary>Optional: the number is what is filed away on, a name is who might read it.</summary>
	public string? Name { get; init; }

	/// <summary>
	/// Reading ignores property-name case, so a file written with other casing still parses.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(CreateJson.Options)
	{
		PropertyNameCaseInsensitive = true
	};

	/// <summary>What the library at <paramref name="root"/> says it is; <c>null</c> if nothing says, or it cannot be read.</summary>
	public static LibraryIdentity? Read(string root)
	{
		var file = Path.Combine(root, File);

		// A file that cannot be read says nothing, as does one that is missing.
		try
		{
			// A missing file gives null without reading, and an IOException while reading gives
			// null as well.
			return System.IO.File.Exists(file) ? Parse(AtomicFile.ReadAllText(file)) : null;
		}
		catch (IOException)
		{
			return null;
		}
	}

	public static LibraryIdentity? Parse(string json)
	{
		try
		{
			var identity = JsonSerializer.Deserialize<LibraryIdentity>(json, Json);

			// A record with an empty LibraryId counts as none, so every identity returned here has
			// one.
			return identity != null && identity.LibraryId != Guid.Empty ? identity : null;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// This writes with the same options Parse reads with, so Parse reads back what this writes.
	/// </summary>
	public string ToJson() => JsonSerializer.Serialize(this, Json);
}

/// <summary>
/// One library this computer knows, and how another computer is pointed at the same one.
/// </summary>
/// <remarks>
/// Where the library is and how to reach it are this computer's own facts — another computer
/// must not be handed this one's address — while <see cref="LibraryId"/> is the library's own
/// and is what lets the two computers be told apart, or be seen to be the same one.
/// </remarks>
public sealed record FirmLibrary
{
	/// <summary>Shared identity on every computer.</summary>
	public required string Id { get; init; }

	/// <summary>Where the library is: a folder or a UNC path this computer can read itself, or a network address it reaches.</summary>
	public required string Location { get; init; }

	/// <summary>What was given to reach the library where <see cref="Location"/> alone is not enough.</summary>
	public string? Connection { get; init; }

	public string? Name { get; init; }

	/// <summary>What the library at <see cref="Location"/> says it is; absent until something has read one there.</summary>
	public string? LibraryId { get; init; }
}
