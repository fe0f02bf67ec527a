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
        Assert.Equal(LaunchTarget.Running, LaunchRequest.Parse(null));
    }

    [Fact]
    public void At_start_an_empty_launch_opens_get_started_only_on_the_first_run()
    {
        Assert.Equal(LaunchTarget.GetStarted, LaunchRequest.AtStart(null, () => true));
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
        Assert.Equal(["wellanor://settings"], LaunchRequest.AsLink(["--template-library", "--settings"]));
        Assert.Equal(["--Settings"], LaunchRequest.AsLink(["--Settings"]));
    }
}
