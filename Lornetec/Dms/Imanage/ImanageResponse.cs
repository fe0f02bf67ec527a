namespace Lornetec.Dms.Imanage;

/// <summary>
/// The outcome of one call to iManage Work: an <see cref="ImanageSuccess{T}"/> carrying the result, or an
/// <see cref="ImanageFailure{T}"/> saying what went wrong. Callers test with <c>is</c>.
/// </summary>
public abstract class ImanageResponse<T>
{
}

/// <summary>A call that iManage answered as asked.</summary>
public sealed class ImanageSuccess<T>(T result) : ImanageResponse<T>
{
    public T Result { get; } = result;
}

/// <summary>
/// What every failed call shares, whatever its result type, so callers can take any failure as one.
/// </summary>
public interface ImanageFailure
{
    /// <summary>The call that failed, e.g. "workspaces.search".</summary>
    string? Operation { get; }

    /// <summary>The HTTP status the server answered with; null when it was not reached.</summary>
    int? HttpStatus { get; }

    /// <summary>iManage's own error code, when the answer carried one.</summary>
    string? ErrorCode { get; }

    string ErrorMessage { get; }

    /// <summary>True when the server could not be reached at all.</summary>
    bool IsConnectionFailure { get; }
}

/// <summary>A failed call of a given result type.</summary>
public sealed class ImanageFailure<T>(string? operation, int? httpStatus, string? errorCode, string errorMessage, bool isConnectionFailure = false)
    : ImanageResponse<T>, ImanageFailure
{
    public string? Operation { get; } = operation;
    public int? HttpStatus { get; } = httpStatus;
    public string? ErrorCode { get; } = errorCode;
    public string ErrorMessage { get; } = errorMessage;
    public bool IsConnectionFailure { get; } = isConnectionFailure;
}
