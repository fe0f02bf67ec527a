/*
 * Immutable record of one user's directory entry, where only Id and Name are required and every
 * other field defaults to null.
 */
namespace Lornetec.HttpListener.Create.Sources;

public sealed record DirectoryUser(
    string Id,
    string Name,
    string Title = null,
    string Office = null,
    string Phone = null,
    string UserPrincipalName = null,
    string Email = null,
    string WindowsLogin = null,
    string Department = null,
    string Admission = null);
