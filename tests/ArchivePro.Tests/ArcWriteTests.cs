/*
 * Writes archives through the calls the windows use (Ui.Produce, Arc.Create, Arc.Repack and
 * Arc.Repair) and reads them back with Arc.List, Arc.Extract and Arc.Test. Covered are each
 * writable format, the managed zstd path, the zip encryption kinds, excludes and comments, adding
 * to an existing archive, deleting and renaming entries, rebuilding damaged zips and the Unix
 * self-extracting script. Paths turns a listing into a sorted list in which folders end with "/",
 * so whole trees can be compared with one array.
 */
using System.Diagnostics;
using Xunit;

namespace ArchivePro.Tests;

// Writing: archives made through Ui.Produce or Arc as the windows call them, read back by Arc.
public class ArcWriteTests
{
    /// <summary>
    /// Ordinal order puts "src/docs/sub/b.txt" before "src/docs/été.txt" because 's' is below 'é'.
    /// </summary>
    static List<string> Paths(string a, string pw = null) =>
        Arc.List(new OpCtx(), a, pw).Select(e => e.Path + (e.IsDir ? "/" : "")).Order(StringComparer.Ordinal).ToList();

    [Theory]
    [InlineData(Fmt.Zip)]
    [InlineData(Fmt.SevenZip)]
    [InlineData(Fmt.Tar)]
    [InlineData(Fmt.TarGz)]
    [InlineData(Fmt.TarBz2)]
    [InlineData(Fmt.TarXz)]
    [InlineData(Fmt.TarZst)]
    public void EachFormatIsCreatedAndReadBack(Fmt f)
    {
        string dir = TestEnv.NewDir(), src = ArcReadTests.Tree(dir), a = Path.Combine(dir, "out" + Formats.Ext(f));
        var o = new CreateOptions { Path = a, Format = f, Level = f == Fmt.Zip ? 0 : 9 };
        Ui.Produce(new OpCtx(), o, a, new List<string> { src });
        // Each format is expected to record folder entries, src included, not only files.
        Assert.Equal(new[] { "src/", "src/docs/", "src/docs/sub/", "src/docs/sub/b.txt", "src/docs/été.txt", "src/top.txt" }, Paths(a));
        Arc.Extract(new OpCtx(), a, Path.Combine(dir, "x"), null, 0, null, 0, false, false);
        Assert.Equal(new string('b', 5000), File.ReadAllText(Path.Combine(dir, "x", "src", "docs", "sub", "b.txt")));
    }

    [Fact]
    public void ManagedZstdWritesAndReadsTarZst()
    {
        string dir = TestEnv.NewDir(), src = ArcReadTests.Tree(dir), a = Path.Combine(dir, "m.tar.zst");
        // ForceManagedZstd is a static switch, so the finally block clears it before later tests
        // read tar.zst files.
        LA.ForceManagedZstd = true;
        try
        {
            Arc.Create(new OpCtx(), a, new CreateOptions { Format = Fmt.TarZst }, new List<string> { src });
            Assert.Contains("src/docs/été.txt", Paths(a));
        }
        finally { LA.ForceManagedZstd = false; }
        // The same file read by libarchive's own zstd.
        Assert.Contains("src/docs/sub/b.txt", Paths(a));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void PasswordZipIsReadOnlyWithThePassword(int encryption)
    {
        string dir = TestEnv.NewDir(), src = ArcReadTests.Tree(dir), a = Path.Combine(dir, "p.zip");
        // The password "clé" is non-ASCII, so it also checks how the password is encoded.
        Ui.Produce(new OpCtx(), new CreateOptions { Password = "clé", Encryption = encryption, Test = true }, a, new List<string> { src });
        // Without a password even Test must raise PasswordException.
        Assert.Throws<PasswordException>(() => Arc.Test(new OpCtx(), a, null));
        Arc.Extract(new OpCtx(), a, Path.Combine(dir, "x"), null, 0, "clé", 0, false, false);
        Assert.Equal("top", File.ReadAllText(Path.Combine(dir, "x", "src", "top.txt")));
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(2, false)]
    public void RepackKeepsTheZipEncryption(int encryption, bool aes)
    {
        string dir = TestEnv.NewDir(), src = ArcReadTests.Tree(dir), a = Path.Combine(dir, "k.zip");
        Arc.Create(new OpCtx(), a, new CreateOptions { Password = "clé", Encryption = encryption }, new List<string> { src });
        // Repack hands the callback a folder holding the archive's contents, and what is left
        // there afterwards becomes the new archive, as the delete and rename test below shows.
        Arc.Repack(new OpCtx(), a, "clé", true, d => File.Delete(Path.Combine(d, "src", "top.txt")));
        Assert.All(ZipInfo.Read(a).Where(e => !e.IsDir), e => Assert.Equal(aes, e.Method == "AES"));
    }

    [Fact]
    public void ExcludesCommentAndAddingToAnExistingArchive()
    {
        string dir = TestEnv.NewDir(), src = ArcReadTests.Tree(dir), a = Path.Combine(dir, "c.zip");
        // An empty .tmp file and a folder named LOGS.log: the masks must drop files and folders
        // alike.
        File.WriteAllText(Path.Combine(src, "docs", "x.tmp"), "");
        Directory.CreateDirectory(Path.Combine(src, "LOGS.log"));
        var o = new CreateOptions { Comment = "Ligne 1\nLigne 2", Excludes = new List<string> { "*.tmp", "*.log" } };
        Ui.Produce(new OpCtx(), o, a, new List<string> { src });
        Assert.DoesNotContain(Paths(a), p => p.Contains(".tmp") || p.Contains(".log"));
        // The comment is expected back with "\r\n" line ends even though it was given with "\n".
        Assert.Equal("Ligne 1\r\nLigne 2", Arc.SafeComment(a));

        string extra = Path.Combine(dir, "extra.txt");
        File.WriteAllText(extra, "plus");
        // The final true adds to the existing archive: the old entries and the comment must
        // survive.
        Ui.Produce(new OpCtx(), new CreateOptions(), a, new List<string> { extra }, true);
        Assert.Contains("extra.txt", Paths(a));
        Assert.Contains("src/docs/été.txt", Paths(a));
        Assert.Equal("Ligne 1\r\nLigne 2", Arc.SafeComment(a));
    }

    [Fact]
    public void DeleteAndRenameInsideAnArchive()
    {
        string dir = TestEnv.NewDir(), src = ArcReadTests.Tree(dir), a = Path.Combine(dir, "r.7z");
        Arc.Create(new OpCtx(), a, new CreateOptions { Format = Fmt.SevenZip }, new List<string> { src });
        Arc.Repack(new OpCtx(), a, null, false, d =>
        {
            Directory.Delete(Path.Combine(d, "src", "docs", "sub"), true);
            File.Move(Path.Combine(d, "src", "top.txt"), Path.Combine(d, "src", "haut.txt"));
        });
        // Deleting sub removes its folder entry too, and the moved file appears only under its new
        // name.
        Assert.Equal(new[] { "src/", "src/docs/", "src/docs/été.txt", "src/haut.txt" }, Paths(a));
        // Removing every entry still leaves a valid, empty archive.
        string z = Path.Combine(dir, "e.zip");
        Arc.Create(new OpCtx(), z, new CreateOptions(), new List<string> { Path.Combine(src, "top.txt") });
        Arc.Repack(new OpCtx(), z, null, false, d => File.Delete(Path.Combine(d, "top.txt")));
        Assert.Empty(Paths(z));
    }

    [Fact]
    public void RepairKeepsTheWholeEntriesBeforeTheCut()
    {
        string dir = TestEnv.NewDir(), src = Path.Combine(dir, "src"), a = Path.Combine(dir, "t.zip");
        Directory.CreateDirectory(src);
        var rnd = new Random(1);
        // Three random 20 000-byte files barely compress, so f3's data lies between roughly 40 000
        // and 60 000 bytes and the cut at 50 000 falls inside it.
        for (int i = 1; i <= 3; i++) { var b = new byte[20000]; rnd.NextBytes(b); File.WriteAllBytes(Path.Combine(src, "f" + i + ".bin"), b); }
        // TopItems gives the files inside src, so the entries are named f1.bin to f3.bin without a
        // folder.
        Arc.Create(new OpCtx(), a, new CreateOptions(), Arc.TopItems(src));
        // Cut in the middle of the third file: the central directory is gone too.
        var bytes = File.ReadAllBytes(a);
        File.WriteAllBytes(a, bytes[..50000]);
        Assert.ThrowsAny<Exception>(() => Arc.List(new OpCtx(), a, null));

        string outp = Path.Combine(dir, "rebuilt.t.zip");
        // Repair returns the number of entries it kept: the two that end before the cut.
        Assert.Equal(2, Arc.Repair(new OpCtx(), a, null, outp));
        Assert.Equal(new[] { "f1.bin", "f2.bin" }, Paths(outp));
        Arc.Test(new OpCtx(), outp, null);

        // A damaged central directory: the entries are read from their local headers.
        string cd = Path.Combine(dir, "cd.zip");
        // bytes is still the whole archive; with no zip comment the end record is its last 22
        // bytes, and its field at offset 16 holds the central directory's start, whose first
        // signature byte is zeroed here.
        bytes[BitConverter.ToInt32(bytes, bytes.Length - 22 + 16)] = 0;
        File.WriteAllBytes(cd, bytes);
        Assert.Equal(3, Arc.Repair(new OpCtx(), cd, null, Path.Combine(dir, "rebuilt.cd.zip")));
    }

    [Fact]
    public void UnixSfxScriptExtractsWithSh()
    {
        string dir = TestEnv.NewDir(), src = ArcReadTests.Tree(dir), sh = Path.Combine(dir, "auto.sh");
        // With Sfx and SfxUnix a script auto.sh is written next to the archive; run with sh and a
        // folder argument, it must extract there and exit with 0.
        Ui.Produce(new OpCtx(), new CreateOptions { Sfx = true, SfxUnix = true }, Path.Combine(dir, "auto.zip"), new List<string> { src });
        var p = Process.Start(new ProcessStartInfo("sh", new[] { sh, Path.Combine(dir, "out") }) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is read to the end before WaitForExit so a full pipe cannot block the
        // script.
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        Assert.Equal("bonjour", File.ReadAllText(Path.Combine(dir, "out", "src", "docs", "été.txt")));
    }
}
