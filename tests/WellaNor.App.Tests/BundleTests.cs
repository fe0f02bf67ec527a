/*
 * Checks that CreateSchemeHandlerFactory maps app-scheme addresses, including ones with a
 * fragment, onto existing HTML files beside the program, and returns null for an escaped
 * parent-folder path.
 */
using WellaNor.App.Bundle;

namespace WellaNor.App.Tests;

public class BundleTests
{
    [Fact]
    public void The_windows_addresses_resolve_to_the_pages_shipped_beside_the_program()
    {
        var bundle = new CreateSchemeHandlerFactory();
        foreach (var address in new[] { "createapp://app/settings/", "createapp://app/settings/#start", "createapp://app/template-library/" })
        {
            var page = bundle.Resolve(address);
            Assert.NotNull(page);
            Assert.EndsWith(".html", page.Value.Path);
            Assert.True(File.Exists(page.Value.Path));
            Assert.Equal("text/html", page.Value.MimeType);
        }
        // The %2F-encoded ../ must not reach the DLL that sits beside the pages.
        Assert.Null(bundle.Resolve("createapp://app/..%2FWellaNor.App.dll"));
    }
}
