using System.Text.Json;
using Lornetec.HttpListener.Create.Models;
using Microsoft.AspNetCore.Http;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>A refused owner-tools call: the kind of refusal, its code and its message.</summary>
public sealed class OwnerToolsRefusedException(OwnerToolsRefusedException.Kinds kind, string code, string message) : Exception(message)
{
    /// <summary>
    /// The broad class of refusal. Code carries the specific case, such as "libraryUnlisted".
    /// </summary>
    public enum Kinds
    {
        Invalid,
        NotFound,
        Conflict,
        Unprocessable,
        LibraryRefused,
    }
    public Kinds Kind { get; } = kind;
    public string Code { get; } = code;
}
