namespace Lornetec.Utilities.NetStandard;

/// <summary>
///     The outcome of an operation: a value, a failure with its reason, or a cancellation.
/// </summary>
public abstract record Result<TValue, TReason>
{
    private Result() { }

    public bool Succeeded => this is Success;

    /// <summary>The value on success, else the default.</summary>
    public TValue? ValueOrDefault => this is Success success ? success.Value : default;

    public static Result<TValue, TReason> Ok(TValue value) => new Success(value);

    public static Result<TValue, TReason> Fail(TReason reason, string message, Exception? cause = null) =>
        new Failure(reason, message, cause);

    public static Result<TValue, TReason> Cancelled() => new CancelledResult();

    public sealed record Success(TValue Value) : Result<TValue, TReason>;

    public sealed record Failure(TReason Reason, string Message, Exception? Cause) : Result<TValue, TReason>
    {
        public override string ToString() => $"{Reason}: {Message}";
    }

    public sealed record CancelledResult : Result<TValue, TReason>
    {
        public override string ToString() => "cancelled";
    }
}
