using Lornetec.HttpListener.Create.Controllers;
using Lornetec.HttpListener.Create.Models;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>What looking up the DocID of an open document came to.</summary>
public sealed record OpenDocIdStamp(
    string Outcome, string System, DocIdStampWire? Stamp = null, CreateError? Refusal = null)
{
    /// <summary>Whether the document management system itself stood in the way.</summary>
    public bool Upstream => this.Outcome is "signedOut" or "unavailable";
}
