using System.Runtime.CompilerServices;

namespace ArchivePro.Tests;

// Points the settings file and the XDG data folder at a temporary folder for the whole run, so no
// test writes into the real user's files.
static class TestEnv
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "archivepro-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        // French whatever the machine's language: several tests assert French texts.
        Lang.Choose("fr");
    }

    public static string NewDir()
    {
        var d = Path.Combine(Home, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }
}
