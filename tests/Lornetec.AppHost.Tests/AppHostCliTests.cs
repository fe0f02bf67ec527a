/*
 * Checks how AppHostCli.Parse turns an argument array and a launch URI into an intent, and that
 * HelpText documents the licence verb. The cases fix the precedence. --help beats --version
 * wherever either stands. A leading --activate-license needs exactly one usable key. A first
 * argument carrying the launch scheme becomes an IPC message. Everything else falls back to
 * Launch.
 */
using Lornetec.AppHost.Cli;

namespace Lornetec.AppHost.Tests;

public class AppHostCliTests
{
    private const string LaunchUri = "wellanor://";

    [Fact]
    public void Help_and_version_are_found_anywhere_and_help_wins()
    {
        // Neither flag has to come first, and when both are given Help is chosen even if --version
        // comes before it.
        Assert.Equal(CliIntent.Help, AppHostCli.Parse(["--version", "--help"], LaunchUri).Intent);
        Assert.Equal(CliIntent.Help, AppHostCli.Parse(["--activate-license", "--help"], LaunchUri).Intent);
        Assert.Equal(CliIntent.Version, AppHostCli.Parse(["x", "--version"], LaunchUri).Intent);
        Assert.Contains("--activate-license <key>", AppHostCli.HelpText("WellaNor"));
    }

    [Fact]
    public void A_launch_link_becomes_the_ipc_message_and_anything_else_launches()
    {
        var link = AppHostCli.Parse(["WellaNor://settings", "extra"], LaunchUri);
        Assert.Equal(CliIntent.IpcMessage, link.Intent);
        Assert.Equal("WellaNor://settings", link.IpcMessage);
        Assert.Equal("WellaNor://settings extra", link.RawArgs);

        Assert.Equal(CliIntent.Launch, AppHostCli.Parse([], LaunchUri).Intent);
        Assert.Equal(CliIntent.Launch, AppHostCli.Parse(["--foo"], LaunchUri).Intent);
        // A different scheme is not a launch link and gets no error intent either; it simply
        // launches.
        Assert.Equal(CliIntent.Launch, AppHostCli.Parse(["other://x"], LaunchUri).Intent);
        // Without a launch URI no link is recognised.
        Assert.Equal(CliIntent.Launch, AppHostCli.Parse(["wellanor://settings"], "").Intent);
    }

    [Fact]
    public void Activate_license_takes_exactly_one_key_in_first_place()
    {
        var ok = AppHostCli.Parse(["--activate-license", "ABCD-1234"], LaunchUri);
        Assert.Equal(CliIntent.ActivateLicense, ok.Intent);
        Assert.Equal("ABCD-1234", ok.LicenseKey);

        // Each malformed use of the verb gives Unknown rather than Launch: a missing key, a
        // trailing extra argument, a key that starts like an option, and a key of only whitespace.
        Assert.Equal(CliIntent.Unknown, AppHostCli.Parse(["--activate-license"], LaunchUri).Intent);
        Assert.Equal(CliIntent.Unknown, AppHostCli.Parse(["--activate-license", "K", "x"], LaunchUri).Intent);
        Assert.Equal(CliIntent.Unknown, AppHostCli.Parse(["--activate-license", "--key"], LaunchUri).Intent);
        Assert.Equal(CliIntent.Unknown, AppHostCli.Parse(["--activate-license", " "], LaunchUri).Intent);
        // Not in first place, it is not the verb.
        Assert.Equal(CliIntent.Launch, AppHostCli.Parse(["x", "--activate-license", "K"], LaunchUri).Intent);
    }
}
