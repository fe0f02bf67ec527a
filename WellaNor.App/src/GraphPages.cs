using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using log4net;

namespace WellaNor.App;

/// <summary>
/// Reads Microsoft Graph's pages of a listing, through a <see cref="GraphThrottle"/>, until there are no
/// more, until the most items Create reads have been seen, or until Graph repeats a next page link.
/// </summary>
internal static class GraphPages
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(GraphPages));

    /// <summary>
    /// Returns true when the listing ran to its end, and false when it stopped early at the limit
    /// or on a repeated link.
    /// </summary>
    public static async Task<bool> EachAsync<TPage>(
        Func<CancellationToken, Task<TPage>> first,
        Func<string, CancellationToken, Task<TPage>> next,
        Func<TPage, string?> nextLink,
        Func<TPage, int> take,
        int maxItems,
        string what,
        GraphThrottle throttle,
        CancellationToken cancellationToken)
        where TPage : class
    {
        var met = new HashSet<string>(StringComparer.Ordinal);
        var itemsSeen = 0;
        var pagesSeen = 0;
        var page = await throttle.RunAsync(first, cancellationToken).ConfigureAwait(false);
        while (page is not null)
        {
            itemsSeen += take(page);
            pagesSeen++;
            var link = nextLink(page);
            if (link is null)
            {
                return true;
            }
            // Checked only while a next link remains, so a last page that passes the limit still
            // counts as complete. With pages of 200 and a limit of 1000, the fifth page stops here
            // if it has a link.
            if (itemsSeen >= maxItems)
            {
                Log.Warn($"Stopped listing {what} at {itemsSeen} in {pagesSeen} pages, the most Create reads; the rest are not copied.");
                return false;
            }
            // Following a link seen before would loop forever. Links compare exactly, case
            // included.
            if (!met.Add(link))
            {
                Log.Warn($"Graph gave the same next page twice listing {what}, after {itemsSeen} in {pagesSeen} pages; stopped there.");
                return false;
            }
            page = await throttle.RunAsync(token => next(link, token), cancellationToken).ConfigureAwait(false);
        }
        return true;
    }
}
