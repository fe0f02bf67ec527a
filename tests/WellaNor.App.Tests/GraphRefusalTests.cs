/*
 * Checks GraphRefusal.For, which turns a lead sentence and Graph's error text into a user message,
 * a reason tag and a signed-out flag. Refusal produces that error text by letting a real
 * GraphServiceClient call fail against RefusingGraph. It then formats the thrown ODataError as
 * status, error code and message.
 */
using System.Net;
using System.Text;
using Microsoft.Graph;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions.Authentication;
using WellaNor.App;

namespace WellaNor.App.Tests;

public class GraphRefusalTests
{
    /// <summary>Answers every request with one Graph error.</summary>
    private sealed class RefusingGraph(HttpStatusCode status, string code) : HttpMessageHandler
    {
        /// <summary>
        /// Every request, whatever its path, gets the same status and error code.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status)
            {
                Content = new StringContent("{\"error\":{\"code\":\"" + code + "\",\"message\":\"Refused by the stand-in.\"}}",
                    Encoding.UTF8, "application/json"),
            });
    }

    /// <summary>What Graph's client throws for the error, in the form SharePointDmsTarget hands it on.</summary>
    private static async Task<string> Refusal(HttpStatusCode status, string code)
    {
        // The anonymous provider adds no credentials, so requests go straight to the handler.
        var graph = new GraphServiceClient(new HttpClient(new RefusingGraph(status, code)), new AnonymousAuthenticationProvider());
        var error = await Assert.ThrowsAsync<ODataError>(() => graph.Drives["drive"].Items["item"].GetAsync());
        // For example, a Locked reply with resourceLocked gives "423 resourceLocked" followed by
        // the exception's message.
        return $"{error.ResponseStatusCode} {error.Error?.Code} {error.Message}";
    }

    [Fact]
    public async Task A_graph_error_gets_the_words_and_reason_of_its_code()
    {
        // A lock maps to the conflict reason and leaves SignedOut false. An invalid token, checked
        // below, sets SignedOut and the signedOut reason.
        var locked = GraphRefusal.For("Filing stopped.", await Refusal(HttpStatusCode.Locked, "resourceLocked"));
        Assert.Equal("Filing stopped. The document is locked in Microsoft 365, usually because someone else has it open. " +
                     "Ask them to close it, then file again. The document is still open in Word.", locked.Message);
        Assert.Equal("conflict", locked.Reason);
        Assert.False(locked.SignedOut);

        var expired = GraphRefusal.For("Filing stopped.", await Refusal(HttpStatusCode.Unauthorized, "InvalidAuthenticationToken"));
        Assert.True(expired.SignedOut);
        Assert.Equal("signedOut", expired.Reason);
    }

    [Fact]
    public async Task An_unknown_or_missing_reply_gets_the_general_words_and_the_first_kind_wins()
    {
        var unknown = GraphRefusal.For("Filing stopped.", await Refusal(HttpStatusCode.BadRequest, "invalidRequest"));
        Assert.StartsWith("Filing stopped. Microsoft 365 gave no reason Create can act on.", unknown.Message);
        Assert.Equal("other", unknown.Reason);

        // A null reply raises no error and falls to the general reason.
        Assert.Equal("other", GraphRefusal.For("Filing stopped.", null).Reason);

        // A reply naming malware and a lock is reported as malware: the kinds are matched in order.
        var both = GraphRefusal.For("Filing stopped.", "malwareDetected; the item is locked");
        // malwareDetected maps to the invalid reason.
        Assert.Equal("invalid", both.Reason);
        Assert.Contains("found a virus", both.Message);
    }
}
