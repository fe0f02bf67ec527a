using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Lornetec.HttpListener.Create.Models;
using Lornetec.HttpListener.Create.Services;

namespace Lornetec.HttpListener.Create.Telemetry;

public static class TelemetryErrors
{
    /// <summary>
    /// At most eight product frames are kept. Frames past the cap are dropped and are not added to
    /// others.
    /// </summary>
    public const int FrameLimit = 8;

    public static TelemetryEvent Describe(Exception exception, string area, string stage, bool handled)
    {
        var inner = new List<CodeNames>();
        // Starts below a lone AggregateException and keeps at most three inner types. The outer
        // exception itself is skipped, so for an ordinary exception the list begins at its
        // InnerException.
        for (Exception? cursor = Innermost(exception);
             cursor != null && inner.Count < 3;
             cursor = cursor.InnerException)
        {
            if (!ReferenceEquals(cursor, exception))
            {
                inner.Add(CodeNames.Of(cursor.GetType()));
            }
        }

        // The product's own frames, in the order they ran.
        var frames = new List<CodeNames>();
        var others = 0;
        foreach (var method in Methods(exception))
        {
            // A frame whose method has no declaring type or no namespace, or whose namespace lies
            // outside Lornetec, counts as others.
            if (method.DeclaringType?.Namespace is { } space && space.StartsWith("Lornetec", StringComparison.Ordinal))
            {
                if (frames.Count < FrameLimit)
                {
                    frames.Add(CodeNames.Of(method));
                }
            }
            else
            {
                others++;
            }
        }

        // Null values are dropped, so an event with no inner types or product frames omits those
        // properties. The others and handled properties are always present.
        return TelemetryEvent.Of(
            TelemetryCatalogue.Events.Error,
            ("area", area),
            ("stage", CodeNames.Identifier(stage)),
            ("type", CodeNames.Of(exception.GetType())),
            ("inner", inner.Count > 0 ? CodeNames.Of(inner) : null),
            ("hresult", CodeNames.HResult(exception.HResult)),
            ("code", CodeNames.Identifier(CodeOf(exception))),
            ("frames", frames.Count > 0 ? CodeNames.Of(frames) : null),
            ("others", others),
            ("handled", handled));
    }

    /// <summary>
    /// An async method raises its fault on a task, which <c>Task.Wait</c> then wraps
    /// in an <see cref="AggregateException"/>.
    /// </summary>
    private static Exception Innermost(Exception exception) =>
        exception is AggregateException { InnerExceptions: { Count: 1 } inners } ? inners[0] : exception;

    /// <summary>
    /// The operation and code a refusal was built from, without its message.
    /// </summary>
    public static (CodeNames? Op, CodeNames? Code) Reason(Exception exception) =>
        (
            CodeNames.Identifier(exception is ImanageRefusedException refusal ? refusal.Operation : null),
            CodeNames.Identifier(CodeOf(exception))
        );

    /// <summary>
    /// The library's own code for a refusal that carried one, behind the reply's status.
    /// A reply with no usable code is recorded by status alone.
    /// </summary>
    private static string? CodeOf(Exception exception)
    {
        switch (exception)
        {
            case OwnerToolsRefusedException owner:
                return owner.Code;
            case ImanageRefusedException { Status: { } status } refusal:
                // For example, status 409 with code "E-12" gives Http409.E12, and code "7x" gives
                // Http409.C7x, because Identifier requires each segment to start with a letter. 40
                // characters plus the C stay within the 48 a segment allows.
                var identifier = refusal.Code is { Length: > 0 } code
                    ? new string([.. code.Where(char.IsAsciiLetterOrDigit).Take(40)])
                    : null;
                return identifier is { Length: > 0 }
                    ? $"Http{status}.{(char.IsAsciiLetter(identifier[0]) ? identifier : "C" + identifier)}"
                    : $"Http{status}";
        }

        return null;
    }

    /// <summary>
    /// The methods on the exception's stack, or none when the trace cannot be read.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> Methods(Exception exception)
    {
        // The trace is read before the loop because C# allows no yield inside a try block that has
        // a catch.
        StackFrame[] frames;
        try
        {
            frames = new StackTrace(exception, fNeedFileInfo: false).GetFrames();
        }
        catch (Exception)
        {
            yield break;
        }

        foreach (var frame in frames)
        {
            if (frame.GetMethod() is { } method)
            {
                yield return method;
            }
        }
    }
}
