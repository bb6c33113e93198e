/*
 * Checks Arc's small helpers against results worked out by hand: splitting a file into numbered
 * volumes and joining them back, producing a split archive through Ui.Produce, stripping archive
 * extensions, formatting sizes, turning semicolon-separated masks into a regex, and ordering names
 * whose digits count by value. Tests that touch the disk each take a fresh folder from
 * TestEnv.NewDir, and seeded Random fills the data, so the bytes are the same on every run.
 */
using System.Globalization;
using Xunit;

namespace ArchivePro.Tests;

// Volumes, sizes, masks and name order.
public class ArcHelperTests
{
    [Fact]
    public void SplitThenJoinGivesBackTheSameBytes()
    {
        string dir = TestEnv.NewDir(), f = Path.Combine(dir, "data.bin");
        // 250 000 bytes cut into 100 000-byte volumes give two full volumes and a third of 50 000,
        // which the length check below expects.
        var bytes = new byte[250_000];
        new Random(3).NextBytes(bytes);
        File.WriteAllBytes(f, bytes);
        Arc.Split(new OpCtx(), f, 100_000, false);
        Assert.True(File.Exists(f));
        // Volumes is given the path of the first volume and is expected to return the whole
        // numbered set in order.
        var vols = Arc.Volumes(f + ".001");
        Assert.Equal(new[] { "data.bin.001", "data.bin.002", "data.bin.003" }, vols.Select(Path.GetFileName));
        Assert.Equal(50_000, new FileInfo(vols[2]).Length);
        string joined = Path.Combine(dir, "joined.bin");
        Arc.Join(new OpCtx(), f + ".001", joined);
        Assert.Equal(bytes, File.ReadAllBytes(joined));
        // Split again into fewer volumes: the old .003 is no part of the new set.
        Arc.Split(new OpCtx(), f, 150_000, false);
        Assert.Equal(2, Arc.Volumes(f + ".001").Count);
        // If the leftover .003 were joined too, the result would be 50 000 bytes longer and this
        // comparison would fail.
        Arc.Join(new OpCtx(), f + ".001", joined);
        Assert.Equal(bytes, File.ReadAllBytes(joined));
        // A first volume that does not exist must fail with an IOException or a subclass of it,
        // not yield an empty file.
        Assert.ThrowsAny<IOException>(() => Arc.Join(new OpCtx(), Path.Combine(dir, "none.001"), joined + "2"));
    }

    [Fact]
    public void ProduceWithVolumesLeavesOnlyTheVolumesAndTheFirstOpens()
    {
        string dir = TestEnv.NewDir(), src = Path.Combine(dir, "src"), a = Path.Combine(dir, "v.zip");
        Directory.CreateDirectory(src);
        var b = new byte[300_000];
        new Random(4).NextBytes(b);
        File.WriteAllBytes(Path.Combine(src, "r.bin"), b);
        // Level 0 keeps the 300 000 random bytes at full size, and 300 000 / 65 536 ≈ 4.6, so at
        // least five volumes are expected.
        Ui.Produce(new OpCtx(), new CreateOptions { Level = 0, VolumeBytes = 65536 }, a, new List<string> { src });
        Assert.False(File.Exists(a));
        Assert.True(Arc.Volumes(a + ".001").Count >= 5);
        string joined = Path.Combine(TestEnv.NewDir(), "v.zip");
        Arc.Join(new OpCtx(), a + ".001", joined);
        Assert.Contains(Arc.List(new OpCtx(), joined, null), e => e.Path == "src/r.bin" && e.Size == 300_000);
    }

    [Fact]
    public void StripExtRemovesReadOnlyArchiveExtensions()
    {
        Assert.Equal("x", Formats.StripExt("x.iso"));
        Assert.Equal("notes.txt", Formats.StripExt("notes.txt.gz"));
        Assert.Equal("x", Formats.StripExt("x.tar.gz"));
    }

    [Fact]
    public void SizeUsesTheLargestUnitUnder1024()
    {
        var keep = CultureInfo.CurrentCulture;
        // fr-FR fixes the decimal comma; the finally block restores the culture so later tests are
        // not affected.
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            // -1 gives an empty string; below 1024 the value is whole; values under 10 in their
            // unit keep one decimal (1,0 Ko, 1,5 Mo), values of 10 or more keep none (10 Mo, 1023
            // Mo); 2L << 40 is 2 × 2^40, so 2,0 To.
            Assert.Equal("", Arc.Size(-1));
            Assert.Equal("0 o", Arc.Size(0));
            Assert.Equal("1023 o", Arc.Size(1023));
            Assert.Equal("1,0 Ko", Arc.Size(1024));
            Assert.Equal("1,5 Mo", Arc.Size(1536L * 1024));
            Assert.Equal("10 Mo", Arc.Size(10L * 1024 * 1024));
            Assert.Equal("1023 Mo", Arc.Size(1023L * 1024 * 1024));
            Assert.Equal("2,0 To", Arc.Size(2L << 40));
        }
        finally { CultureInfo.CurrentCulture = keep; }
    }

    [Fact]
    public void WildcardsMatchAnyPatternWholeName()
    {
        // Spaces around each pattern are dropped and ';' separates patterns; false matches
        // case-insensitively, true does not (a.TXT against *.txt); '?' stands for exactly one
        // character; the whole name must match, so a.txt.bak fails; an empty mask matches
        // everything.
        var rx = Arc.Wildcards(" *.txt ; *.md;photo?.jpg", false);
        Assert.Matches(rx, "a.TXT");
        Assert.Matches(rx, "notes.md");
        Assert.Matches(rx, "photo1.jpg");
        Assert.DoesNotMatch(rx, "photo12.jpg");
        Assert.DoesNotMatch(rx, "a.txt.bak");
        Assert.DoesNotMatch(Arc.Wildcards("*.txt", true), "a.TXT");
        Assert.Matches(Arc.Wildcards("", false), "anything");
    }

    [Fact]
    public void CompareTextOrdersNumbersByValue()
    {
        var names = new List<string> { "fichier10", "Fichier2", "fichier1" };
        // An ordinal sort would give Fichier2, fichier1, fichier10, since 'F' sorts before 'f' and
        // "10" before "2"; CompareText is expected to ignore case and compare 1, 2, 10 as numbers.
        names.Sort(Arc.CompareText);
        Assert.Equal(new[] { "fichier1", "Fichier2", "fichier10" }, names);
    }
}
