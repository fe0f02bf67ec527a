/*
 * Checks how firm settings are read. The matter source list comes from sources the firm writes out
 * or is migrated from older settings and connections; the tests also cover its upgrade and its
 * problem reports. Two further settings count only when set by the firm or by policy. A small
 * fake, Said, answers each key with a value and its source.
 */
using Lornetec.HttpListener.Create.Configuration;
using Lornetec.HttpListener.Create.Services;
using Lornetec.HttpListener.Create.Sources;

namespace Lornetec.HttpListener.Create.Tests;

public class FirmSettingsTests
{
    /// <summary>Settings that answer each key with a value and where it came from.</summary>
    private sealed class Said(params (string Key, string Value, SettingSource Source)[] values) : ICreateSettings
    {
        public FirmSettingsDocument? Document { get; init; }
        /// <summary>
        /// A missing key gives the default tuple, so Get returns null.
        /// </summary>
        public string Get(string key) => values.FirstOrDefault(each => each.Key == key).Value;
        /// <summary>
        /// Only policy pins a key.
        /// </summary>
        public bool IsPinned(string key) => SourceOf(key) == SettingSource.Policy;
        public SettingSource SourceOf(string key) =>
            values.Any(each => each.Key == key) ? values.First(each => each.Key == key).Source : SettingSource.None;
        /// <summary>
        /// Document may be left null; the user-settings case below sets none.
        /// </summary>
        FirmSettingsDocument ICreateSettings.Firm => Document!;
    }

    private static readonly FirmConnection London = new() { Id = "london", System = "imanage", Label = "London iManage" };

    [Fact]
    public void MatterSourceListReadsTheFirmsSourcesAndMigratesItsOlderSettings()
    {
        var older = new FirmSettingsDocument
        {
            Connections = [London],
            Settings = new Dictionary<string, string> { ["matterList.site"] = "https://firm.sharepoint.com/sites/m", ["matterList.list"] = "Matters" },
        };
        // The older site and list settings become a list source, and the connection becomes a
        // second source of its own.
        var sources = MatterSourceList.Of(new Said(("matterList.site", "https://firm.sharepoint.com/sites/m", SettingSource.Firm),
            ("matterList.list", "Matters", SettingSource.Firm)) { Document = older });

        Assert.Equal(new[] { "sharepoint-list", "imanage-london" }, sources.Select(source => source.Id));
        Assert.Equal("Matters", sources[0].List);
        Assert.Equal("Organisation", sources[0].Map["connection"]);
        Assert.Equal("london", sources[1].Connection);
        // Writing the migrated sources out explicitly gives sources with the same fingerprints, so
        // migration and its explicit form agree.
        Assert.Equal(sources.Select(MatterSourceHost.Fingerprint), MatterSourceList.Explicit(older).MatterSources.Select(MatterSourceHost.Fingerprint));
        Assert.Empty(MatterSourceList.Problems(sources, older.Connections, []));
        // The migrated iManage source keeps its files under its connection's name.
        Assert.Equal("imanage-matters-london", MatterSourceFiles.For(sources[1], "root", "state").ConnectorId);

        // Sources the firm wrote out are read as written; without firm settings the user's list is read.
        var written = new FirmMatterSource { Id = "firm-1", System = "sharepoint-list", Site = "https://x.example", List = "L" };
        // Once the firm document lists sources, those come back as written and the older settings
        // are not read.
        Assert.Equal(new[] { written }, MatterSourceList.Of(new Said { Document = older with { MatterSources = [written] } }));
        Assert.Equal("sharepoint-list", Assert.Single(MatterSourceList.Of(new Said(
            ("matterList.site", "https://x.example", SettingSource.User), ("matterList.list", "L", SettingSource.User)))).Id);
    }

    [Fact]
    public void MatterSourcesUpgradeOlderFormsAndReportWhatCannotBeRead()
    {
        var bare = new FirmMatterSource { Id = "m", System = "sharepoint-list", Site = "https://x.example", List = "L", Key = "number" };
        // The key given as the field name 'number' becomes the column it maps to, 'Title'.
        var upgraded = MatterSourceList.Upgraded(bare);
        Assert.Equal("Title", upgraded.Map["number"]);
        Assert.Equal("Title", upgraded.Key);
        // Upgrading an already upgraded source returns the same instance.
        Assert.Same(upgraded, MatterSourceList.Upgraded(upgraded));

        var problems = MatterSourceList.Problems(
            [bare, bare with { Site = "http://x.example" }, new FirmMatterSource { Id = "w", System = "imanage-workspaces" },
                new FirmMatterSource { Id = "p", System = "imanage-workspaces", Connection = "paris", Map = new Dictionary<string, string> { ["client"] = "custom1" } }],
            [London], []);
        // Four sources give six problems. The duplicate 'm', the source without a connection and
        // the one naming an unknown connection are checked by text; the other three are not.
        Assert.Equal(6, problems.Count());
        Assert.Contains("Two matter sources are called 'm'.", problems);
        Assert.Contains(problems, problem => problem.StartsWith("The matter source w needs the iManage connection"));
        Assert.Contains(problems, problem => problem.Contains("'paris' is not one of the firm's iManage Work connections"));

        // An iManage source files into its workspace only when the workspace's id fills the folder.
        var workspaces = MatterSourceList.Migrated(null, null, [London])[0];
        Assert.Empty(MatterSourceList.ImanageFolderProblems([workspaces], [London]));
        var moved = workspaces with { Map = new Dictionary<string, string>(workspaces.Map) { ["folder"] = "custom3" } };
        // Moving the folder field off its default gives one problem, which names the connection's
        // label.
        Assert.Contains("London iManage", Assert.Single(MatterSourceList.ImanageFolderProblems([moved], [London])));
    }

    [Fact]
    public void FirmOnlySettingsCountFromPolicyAndTheFirmFileButNotFromTheUser()
    {
        Assert.True(FourEyes.On(new Said(("fourEyes", "on", SettingSource.Firm))));
        Assert.True(FourEyes.On(new Said(("fourEyes", "on", SettingSource.Policy))));
        // The same value set by the user does not count.
        Assert.False(FourEyes.On(new Said(("fourEyes", "on", SettingSource.User))));

        Assert.False(OneDriveFallback.Allowed(new Said(("filing.oneDrive", "off", SettingSource.Firm))));
        // A user's 'off' is not read, so the fallback stays allowed.
        Assert.True(OneDriveFallback.Allowed(new Said(("filing.oneDrive", "off", SettingSource.User))));
    }
}
