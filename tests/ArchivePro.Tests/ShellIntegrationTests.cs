/*
 * On Linux, installs the file-manager integration into the run's temporary XDG_DATA_HOME. It
 * checks for five executable entries across the kio/servicemenus and nautilus/scripts folders,
 * each naming the program path with the add and extract flags. It then checks that Remove deletes
 * them all.
 */
using Xunit;

namespace ArchivePro.Tests;

public class ShellIntegrationTests
{
    // Uses the run's temporary XDG_DATA_HOME (TestEnv) rather than changing the variable, which
    // other test classes running in parallel read too.
    [Fact]
    public void InstallWritesExecutableEntriesAndRemoveDeletesThem()
    {
        // On other systems the test returns early and passes without checking anything.
        if (!OperatingSystem.IsLinux()) return;
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME")!;
        string menus = Path.Combine(data, "kio", "servicemenus"), scripts = Path.Combine(data, "nautilus", "scripts");
        // The finally block calls Remove again, so a failing assertion leaves no entries in the
        // shared data folder.
        try
        {
            ShellIntegration.Install();
            Assert.True(ShellIntegration.IsInstalled);
            var files = Directory.GetFiles(menus).Concat(Directory.GetFiles(scripts)).ToList();
            Assert.Equal(5, files.Count);
            foreach (var f in files)
                Assert.True(File.GetUnixFileMode(f).HasFlag(UnixFileMode.UserExecute), f);
            string all = string.Concat(files.Select(File.ReadAllText));
            Assert.Contains(Platform.ExePath, all);
            // Each flag must appear both in a script line that passes "$@" and in a menu-entry
            // line that passes %F.
            foreach (var flag in new[] { "--add", "--extract-here", "--extract-folder" })
            {
                Assert.Contains(files, f => File.ReadAllText(f).Contains(" " + flag + " \"$@\""));
                Assert.Contains(" " + flag + " %F", all);
            }
            // The add entry must also be offered for folders, through the inode/directory MIME
            // type.
            Assert.Contains("inode/directory", File.ReadAllText(Path.Combine(menus, "archivepro-add.desktop")));

            ShellIntegration.Remove();
            Assert.False(ShellIntegration.IsInstalled);
            Assert.Empty(Directory.GetFiles(menus).Concat(Directory.GetFiles(scripts)));
        }
        finally { ShellIntegration.Remove(); }
    }
}
