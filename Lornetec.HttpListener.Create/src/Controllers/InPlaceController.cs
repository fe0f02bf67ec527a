/*
 * Declares immutable record types used as data shapes, some nested in others: an answer holds one
 * filed copy, and pages hold read-only lists of picks.
 */
using Lornetec.HttpListener.Create.Sources;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Lornetec.HttpListener.Create.Controllers;

/// <summary>
/// All four fields are non-nullable, unlike the contact entries below, whose fields may all be
/// null.
/// </summary>
public sealed record FiledCopyWire(
    string  FiledTo,
    string  Locator,
    string  Connection,
    bool    SavesInPlace
);

public sealed record FiledCopyAnswer(
    FiledCopyWire Copy
);

/// <summary>
/// Address is nullable, so code reading it must handle a request without one.
/// </summary>
public sealed record InPlaceRequest(
    string? Address
);

/// <summary>
/// A list of contacts.
/// </summary>
public sealed record ContactPage(
    IReadOnlyList<ContactPick>  Contacts
);

/// <summary>
/// An entry in the contacts list page.
/// </summary>
public sealed record ContactPick(
    string? Id,
    string? Name,
    string? Organisation,
    string? Email,
    string? SourceId,
    string? AddressLine
);

public sealed record PeoplePage(
    IReadOnlyList<PersonPick>   People,
    int                         More
);
