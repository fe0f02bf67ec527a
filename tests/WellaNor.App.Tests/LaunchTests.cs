/*
 * Checks LaunchRequest and ImanageStartLink, which turn a launch link or command line into the
 * page the app opens. Parse finds the target link anywhere in the text, ignoring quotes and case.
 * AtStart also decides the first-run page through a callback that claims the first run. AsLink
 * turns a flag such as --settings into a link and leaves a differently cased flag unchanged.
 */
using Lornetec.HttpListener.Create.Launch;

namespace WellaNor.App.Tests;

public class LaunchTests
{
    [Fact]
    public void A_link_chooses_what_opens()
    {
        Assert.Equal(LaunchTarget.GetStarted, LaunchRequest.Parse("wellanor://settings/start"));
        Assert.Equal(LaunchTarget.Settings, LaunchRequest.Parse("wellanor://settings"));
        Assert.Equal(LaunchTarget.TemplateLibrary, LaunchRequest.Parse("wellanor://template-library"));
        Assert.Equal(LaunchTarget.Running, LaunchRequest.Parse("wellanor://"));
        // A bare scheme and a null launch both give Running.
        Assert.Equal(LaunchTarget.Running, LaunchRequest.Parse(null));
    }

    [Fact]
    public void At_start_an_empty_launch_opens_get_started_only_on_the_first_run()
    {
        Assert.Equal(LaunchTarget.GetStarted, LaunchRequest.AtStart(null, () => true));
        // An empty string after the first run is used yields null, meaning nothing is opened.
        Assert.Null(LaunchRequest.AtStart("", () => false));
        // A link naming a target never uses up the first run.
        var claimed = false;
        Assert.Equal(LaunchTarget.TemplateLibrary, LaunchRequest.AtStart("wellanor://template-library", () => claimed = true));
        Assert.False(claimed);
    }

    [Fact]
    public void Command_line_flags_become_links()
    {
        Assert.Equal(["wellanor://settings"], LaunchRequest.AsLink(["--settings"]));
        // Given two flags, the result is the single settings link.
        Assert.Equal(["wellanor://settings"], LaunchRequest.AsLink(["--template-library", "--settings"]));
        Assert.Equal(["--Settings"], LaunchRequest.AsLink(["--Settings"]));
    }

    [Fact]
    public void A_pane_start_claims_the_first_run_and_later_opens_settings()
    {
        Assert.Equal(LaunchTarget.GetStarted, LaunchRequest.AtStart("wellanor://start", () => true));
        // Once the first run is claimed, a start link opens settings instead.
        Assert.Equal(LaunchTarget.Settings, LaunchRequest.AtStart("\"WELLANOR://Start\"", () => false));
        // The link may follow other text in the launch string.
        Assert.Equal(LaunchTarget.TemplateLibrary, LaunchRequest.Parse("Item · WellaNor://Template-Library"));
    }

    [Fact]
    public void An_imanage_start_link_is_read_before_the_words_in_its_query()
    {
        const string launch = "\"wellanor://new?type=workspace&id=7&name=Acme%20://settings&custom1=%20\" --other";
        // The new link is matched before its query is read, so "://settings" inside the name does
        // not choose settings.
        Assert.Equal(LaunchTarget.NewFromImanage, LaunchRequest.Parse(launch));
        var link = ImanageStartLink.Read(launch)!;
        // The name is percent-decoded, and the workspace fields repeat id and name for
        // type=workspace. A custom1 holding only a space becomes null.
        Assert.Equal(("7", "Acme ://settings", "7", "Acme ://settings", null), (link.Id, link.Name, link.WorkspaceId, link.WorkspaceName, link.Custom1));
        // A link of another kind gives null.
        Assert.Null(ImanageStartLink.Read("wellanor://settings"));
    }
}
