/*
 * Exercises the static Settings store and the Lang translator. Values written with Set and SetBool
 * are checked in the JSON file under the run's temporary XDG_CONFIG_HOME and then read back with
 * fallbacks. ReadOnly mode must keep values in memory and out of the file. The recent list is
 * checked for order, uniqueness and its cap, and Lang.T must format only when given arguments.
 */
using Xunit;

namespace ArchivePro.Tests;

public class SettingsLangTests
{
    /// <summary>
    /// Evaluated on first use of the class, after TestEnv's module initializer has set
    /// XDG_CONFIG_HOME, which is what makes the null-forgiving ! hold.
    /// </summary>
    static readonly string File1 = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "ArchivePro", "settings.json");

    [Fact]
    public void SettingIsWrittenToTheFileAndReadBack()
    {
        Settings.Set("View", "tiles");
        Settings.SetBool("Sidebar", false);
        Settings.Set("WinW", "900");
        Assert.Contains("\"tiles\"", File.ReadAllText(File1));
        Assert.Equal("tiles", Settings.Get("View", "details"));
        Assert.False(Settings.GetBool("Sidebar", true));
        Assert.Equal(900, Settings.GetInt("WinW", 1200));
        // A stored value that does not parse as an integer falls back to the given default, just
        // as a missing key does.
        Settings.Set("WinW", "large");
        Assert.Equal(1200, Settings.GetInt("WinW", 1200));
        Assert.Equal("def", Settings.Get("Missing.Key", "def"));
    }

    [Fact]
    public void ReadOnlyWritesNothing()
    {
        // The lock keeps this switch from overlapping with other code locking on the same type,
        // and the finally turns writing back on even when an assertion fails.
        lock (typeof(Settings))
        {
            Settings.ReadOnly = true;
            try
            {
                Settings.Set("Capture.Only", "x");
                Assert.Equal("x", Settings.Get("Capture.Only", ""));
                // The file may not exist yet if nothing has written it; either way the key must
                // not appear in it.
                Assert.True(!File.Exists(File1) || !File.ReadAllText(File1).Contains("Capture.Only"));
            }
            finally { Settings.ReadOnly = false; }
        }
    }

    [Fact]
    public void RecentListIsNewestFirstWithoutDuplicatesAndCapped()
    {
        for (int i = 0; i < 12; i++) Settings.AddRecent("/tmp/a" + i + ".zip");
        // After a0 to a11 the list holds a11 down to a2, with a0 and a1 dropped. Re-adding a5
        // moves it to the front instead of duplicating it, so a11 comes second and the count stays
        // at 10.
        Settings.AddRecent("/tmp/a5.zip");
        var r = Settings.Recent();
        Assert.Equal(10, r.Count);
        Assert.Equal("/tmp/a5.zip", r[0]);
        Assert.Equal("/tmp/a11.zip", r[1]);
        Assert.Single(r, x => x == "/tmp/a5.zip");
    }

    [Fact]
    public void TranslateFormatsOnlyWithArguments()
    {
        // Without arguments the text comes back unformatted, so the literal {0} survives.
        Assert.Equal("{0} archives", Lang.T("{0} archives"));
        Assert.Equal("3 archives", Lang.T("{0} archives", 3));
    }
}
