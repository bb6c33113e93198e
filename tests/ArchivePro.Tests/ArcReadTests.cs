/*
 * Builds archives with .NET's own zip, tar and gzip writers, plus two stored fixtures, and checks
 * what Arc.List, Arc.Extract and Arc.Test make of them. Tree gives each archive the same contents,
 * so paths and sizes are known in advance: listed names carry no "./", leading "/" or trailing
 * "/", folders are flagged, and sizes are the uncompressed lengths. Extraction is tested whole, by
 * selection, flattened and under each overwrite mode; reading is tested with and without passwords
 * and on damaged data.
 */
using System.Formats.Tar;
using System.IO.Compression;
using Xunit;

namespace ArchivePro.Tests;

// Reading: archives made here by .NET itself, then listed, extracted and tested by Arc.
public class ArcReadTests
{
    /// <summary>A folder "src" with "docs/été.txt", "docs/sub/b.txt" and "top.txt".</summary>
    internal static string Tree(string root)
    {
        // The non-ASCII name checks that names keep their accents through each format; "bonjour"
        // is 7 bytes in UTF-8, the size asserted later.
        string s = Path.Combine(root, "src");
        Directory.CreateDirectory(Path.Combine(s, "docs", "sub"));
        File.WriteAllText(Path.Combine(s, "docs", "été.txt"), "bonjour");
        File.WriteAllText(Path.Combine(s, "docs", "sub", "b.txt"), new string('b', 5000));
        File.WriteAllText(Path.Combine(s, "top.txt"), "top");
        return s;
    }

    static string TarGz(string dir)
    {
        string src = Tree(dir), tgz = Path.Combine(dir, "a.tar.gz");
        using (var o = File.Create(tgz))
        using (var gz = new GZipStream(o, CompressionLevel.Optimal))
            TarFile.CreateFromDirectory(src, gz, false);
        return tgz;
    }

    static string Zip(string dir)
    {
        string src = Tree(dir), zip = Path.Combine(dir, "a.zip");
        ZipFile.CreateFromDirectory(src, zip);
        // CreateFromDirectory writes no entry for a folder that holds files, so "docs/" is added
        // explicitly and the zip, like the tar, has a folder entry for docs.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Update)) z.CreateEntry("docs/");
        return zip;
    }

    [Theory]
    [InlineData("zip")]
    [InlineData("tgz")]
    public void ListsPathsAndFoldersThenExtractsWholeAndByPattern(string kind)
    {
        string dir = TestEnv.NewDir();
        string a = kind == "zip" ? Zip(dir) : TarGz(dir);
        var list = Arc.List(new OpCtx(), a, null);
        Assert.Contains(list, e => e.Path == "docs" && e.IsDir);
        Assert.Contains(list, e => e.Path == "docs/été.txt" && !e.IsDir && e.Size == 7);
        Assert.Contains(list, e => e.Path == "docs/sub/b.txt" && e.Size == 5000 && e.Time.Year >= 2020);
        Assert.DoesNotContain(list, e => e.Path.StartsWith(".") || e.Path.StartsWith("/") || e.Path.EndsWith("/"));

        string all = Path.Combine(dir, "all");
        Arc.Extract(new OpCtx(), a, all, null, 0, null, 0, false, false);
        Assert.Equal("bonjour", File.ReadAllText(Path.Combine(all, "docs", "été.txt")));
        Assert.Equal("top", File.ReadAllText(Path.Combine(all, "top.txt")));

        // "sub" selected while "docs/" is shown: it lands as part/sub/b.txt.
        string part = Path.Combine(dir, "part");
        // The 1 after the selection drops one leading folder, docs, from each extracted path.
        Arc.Extract(new OpCtx(), a, part, new List<string> { "docs/sub" }, 1, null, 0, false, false);
        Assert.True(File.Exists(Path.Combine(part, "sub", "b.txt")));
        // Only sub is present, so nothing outside the selection was written.
        Assert.Single(Directory.GetFileSystemEntries(part));

        string flat = Path.Combine(dir, "flat");
        // The true flag puts every file directly in flat without folders; in ordinal order
        // "été.txt" comes last because 'é' is above every ASCII letter.
        Arc.Extract(new OpCtx(), a, flat, null, 0, null, 0, true, false);
        Assert.Equal(new[] { "b.txt", "top.txt", "été.txt" }, Directory.GetFileSystemEntries(flat).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void OverwriteModesReplaceKeepOrReplaceOlder()
    {
        string dir = TestEnv.NewDir(), a = Zip(dir), dest = Path.Combine(dir, "out"), f = Path.Combine(dest, "top.txt");
        void Prepare(DateTime time) { Directory.CreateDirectory(dest); File.WriteAllText(f, "mine"); File.SetLastWriteTime(f, time); }
        // The seventh argument is the overwrite mode; the runs below show 0 replaces even a newer
        // file, 1 keeps the existing file even when it is older, and 2 replaces only an older
        // file.
        void Run(int ow) => Arc.Extract(new OpCtx(), a, dest, new List<string> { "top.txt" }, 0, null, ow, false, false);

        // Dates one year ahead and thirty years back stay on the same side of the entry's time
        // whatever it is.
        Prepare(DateTime.Now.AddYears(1)); Run(0);
        Assert.Equal("top", File.ReadAllText(f));
        Prepare(DateTime.Now.AddYears(-30)); Run(1);
        Assert.Equal("mine", File.ReadAllText(f));
        Prepare(DateTime.Now.AddYears(1)); Run(2);
        Assert.Equal("mine", File.ReadAllText(f));
        Prepare(DateTime.Now.AddYears(-30)); Run(2);
        Assert.Equal("top", File.ReadAllText(f));
    }

    [Fact]
    public void EncryptedZipNeedsItsPassword()
    {
        string dir = TestEnv.NewDir(), src = Tree(dir), a = Path.Combine(dir, "s.zip");
        Arc.Create(new OpCtx(), a, new CreateOptions { Password = "secret" }, new List<string> { src });
        // Folder entries are left out of the check since they hold no data to encrypt.
        Assert.All(Arc.List(new OpCtx(), a, null).Where(e => !e.IsDir), e => Assert.True(e.Encrypted));
        // Both a missing and a wrong password must raise PasswordException, so the caller can ask
        // again instead of reporting damage.
        Assert.Throws<PasswordException>(() => Arc.Extract(new OpCtx(), a, Path.Combine(dir, "x"), null, 0, null, 0, false, false));
        Assert.Throws<PasswordException>(() => Arc.Extract(new OpCtx(), a, Path.Combine(dir, "y"), null, 0, "wrong", 0, false, false));
        Arc.Extract(new OpCtx(), a, Path.Combine(dir, "z"), null, 0, "secret", 0, false, false);
        // Creating from the src path keeps src as the top folder of the archive.
        Assert.Equal("bonjour", File.ReadAllText(Path.Combine(dir, "z", "src", "docs", "été.txt")));
    }

    [Fact]
    public void UnsupportedEncryptionFailsOnceWithoutAskingForThePassword()
    {
        // Made by 7-Zip with the password "SECRET"; libarchive cannot decrypt 7Z data.
        string a = Path.Combine(AppContext.BaseDirectory, "data", "secret.7z");
        Assert.Contains(Arc.List(new OpCtx(), a, null), e => e.Path == "src/a.txt" && e.Encrypted);
        // IsType needs the exact ArchiveException, so a PasswordException, which would prompt for
        // the password again, fails the test, as does no exception at all.
        Assert.IsType<ArchiveException>(Record.Exception(() => Arc.Test(new OpCtx(), a, "SECRET")));
    }

    [Fact]
    public void IsoRootEntryIsNotListed()
    {
        // Made by genisoimage (plain ISO 9660 names) from "a.txt" and "sub/b.txt"; libarchive names
        // the image's root ".".
        string dir = TestEnv.NewDir(), iso = Path.Combine(dir, "image.iso");
        // The image is kept gzip-compressed and is expanded to a plain .iso before listing.
        using (var gz = new GZipStream(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "data", "image.iso.gz")), CompressionMode.Decompress))
        using (var o = File.Create(iso)) gz.CopyTo(o);
        // Names stay in the image's upper case.
        Assert.Equal(new[] { "A.TXT", "SUB", "SUB/B.TXT" }, Arc.List(new OpCtx(), iso, null).Select(e => e.Path).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void TestPassesOnAGoodArchiveAndNamesTheDamagedEntry()
    {
        string dir = TestEnv.NewDir(), a = Zip(dir);
        Arc.Test(new OpCtx(), a, null);
        // One byte of b.txt's stored data changed: its CRC no longer matches.
        string stored = Path.Combine(dir, "stored.zip");
        using (var z = ZipFile.Open(stored, ZipArchiveMode.Create))
            z.CreateEntryFromFile(Path.Combine(dir, "src", "docs", "sub", "b.txt"), "b.txt", CompressionLevel.NoCompression);
        var bytes = File.ReadAllBytes(stored);
        // XOR 0x20 flips one bit, turning a 'b' into 'B'.
        bytes[bytes.Length / 2] ^= 0x20;
        File.WriteAllBytes(stored, bytes);
        var err = Assert.Throws<ArchiveException>(() => Arc.Test(new OpCtx(), stored, null));
        Assert.Contains("b.txt", err.Message);
    }

    [Fact]
    public void SingleGzIsOneEntryNamedAfterTheFile()
    {
        string dir = TestEnv.NewDir(), gz = Path.Combine(dir, "notes.txt.gz");
        using (var o = new GZipStream(File.Create(gz), CompressionLevel.Optimal))
            o.Write(new byte[123456]);
        // A single gzip file lists as one entry named without ".gz", whose size is the
        // uncompressed 123 456 bytes.
        var e = Assert.Single(Arc.List(new OpCtx(), gz, null));
        Assert.Equal("notes.txt", e.Path);
        Assert.Equal(123456, e.Size);
        Arc.Extract(new OpCtx(), gz, Path.Combine(dir, "out"), null, 0, null, 0, false, false);
        Assert.Equal(123456, new FileInfo(Path.Combine(dir, "out", "notes.txt")).Length);
    }
}
