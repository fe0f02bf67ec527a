using System;
using System.IO;

namespace WellaNor.App;

/// <summary>
/// Raised when SharePoint is throttling this computer, carrying how long it asked Create to wait.
/// </summary>
internal sealed class SharePointThrottledException : IOException
{
    /// <summary>
    /// An IOException, so handlers for I/O failures also catch it.
    /// </summary>
    public SharePointThrottledException(TimeSpan? retryAfter)
        : base("SharePoint is throttling this computer's requests.")
    {
        // Null when SharePoint gave no wait.
        RetryAfter = retryAfter;
    }

    public TimeSpan? RetryAfter { get; }
}
