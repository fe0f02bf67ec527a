using System;

namespace Lornetec.HttpListener.Create.Services;

/// <summary>
/// Raised when iManage refuses or cannot service a create request.
/// Carries a stable shape (HTTP status, iManage error code, operation,
/// reachability flag).
/// </summary>
public sealed class ImanageRefusedException : Exception
{
    /// <summary>
    /// Only the message is required; status, code and operation stay null and Unreachable stays
    /// false unless given, so readers must handle each being absent.
    /// </summary>
    public ImanageRefusedException(
        string message,
        int? status = null,
        string? code = null,
        bool unreachable = false,
        string? operation = null)
        : base(message)
    {
        Status = status;
        Code = code;
        Operation = operation;
        // Stored independently of Status, so both may be set.
        Unreachable = unreachable;
    }

    /// <summary>HTTP status returned by iManage, when one was observed.</summary>
    public int? Status { get; }

    /// <summary>iManage error code, when surfaced.</summary>
    public string? Code { get; }

    /// <summary>The operation name, when known.</summary>
    public string? Operation { get; }

    /// <summary>True when iManage was unreachable, false when it answered.</summary>
    public bool Unreachable { get; }
}
