namespace Lornetec.Dms.Imanage.Rest;

/// <summary>iManage answered a call with an error (other than a refused token, which is an UnauthorizedAccessException).</summary>
public sealed class ImanageRestException(string message, int? status, string? code) : Exception(message)
{
    public int? Status { get; } = status;
    public string? Code { get; } = code;
}
