using System.Reflection;

namespace WellaNor.App.Tests;

public class DataRootTests
{
    /// <summary>
    ///     Program.DataRoot is fixed from the user's local application data when Program is first touched;
    ///     only off Windows can that be pointed at a scratch folder (XDG_DATA_HOME), so only there does this run.
    /// </summary>
    [Fact]
    public void An_older_copys_folder_moves_in_once_unless_it_is_an_install()
    {
        if (OperatingSystem.IsWindows()) return;
        var scratch = Directory.CreateTempSubdirectory("wellanor-data").FullName;
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", scratch);
        try
        {
            Assert.StartsWith(scratch, Program.DataRoot);
            var move = () => typeof(Program).GetMethod("MoveLegacyDataRoot", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            var legacy = Path.Combine(scratch, "WellaNor");

            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "Update.exe"), "");
            move();
            Assert.False(Directory.Exists(Program.DataRoot));

            File.Move(Path.Combine(legacy, "Update.exe"), Path.Combine(legacy, "settings.json"));
            move();
            Assert.True(File.Exists(Path.Combine(Program.DataRoot, "settings.json")));
            Assert.False(Directory.Exists(legacy));

            Directory.CreateDirectory(legacy);
            move();
            Assert.True(Directory.Exists(legacy));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
            Directory.Delete(scratch, true);
        }
    }
}
