/*
 * Checks CreateOrigins.Allows against both origin lists: case is ignored, a request with no origin
 * passes, and the local development origin is in the development list only.
 */
using Lornetec.HttpListener.Create;

namespace Lornetec.HttpListener.Create.Tests;

public class CreateOriginsTests
{
    [Fact]
    public void CorsAllowsListedOriginsAnyCaseAndNoOriginButRefusesOthers()
    {
        Assert.True(CreateOrigins.Allows(CreateOrigins.Shipped, "HTTPS://compare.example"));
        Assert.True(CreateOrigins.Allows(CreateOrigins.Shipped, null));
        Assert.False(CreateOrigins.Allows(CreateOrigins.Shipped, "https://localhost:3017"));
        Assert.True(CreateOrigins.Allows(CreateOrigins.Development, "https://localhost:3017"));
    }
}
