/*
 * Tests the updater's feed parsing and package installation. Parse reads a fixed JSON feed with
 * the platform key forced, and must pick that platform's file block, resolve its relative URL
 * against Updater.Site and choose the notes in the current language. Apply takes a .tar.gz built
 * here from an app/ tree and served by a local HTTP listener, and must replace installed files
 * while keeping the previous ones under an .old suffix. On a SHA-256 mismatch it must throw and
 * move nothing. Each Apply test gets its own fresh folder from InstalledFolder.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

namespace ArchivePro.Tests;

public class UpdaterTests
{
    /// <summary>
    /// The linux block carries a relative url and the windows block an absolute one; notes_i18n
    /// holds per-language notes beside the generic notes.
    /// </summary>
    const string Feed = """
        {
          "version": "1.0.1",
          "date": "2025-01-02",
          "notes": "generic notes",
          "notes_i18n": { "fr": "Notes en français", "en": "English notes" },
          "files": {
            "linux-x64": { "url": "pkg/ArchivePro-1.0.1-linux-x64.tar.gz", "sha256": "ABC123", "size": 4242 },
            "windows-x64": { "url": "https://elsewhere.example/ArchivePro.zip", "sha256": "DEF", "size": 7 }
          }
        }
        """;

    [Fact]
    public void ParseTakesThisPlatformsBlockAndTheNotesInTheCurrentLanguage()
    {
        // KeyOverride is static, so it is set only under a lock on the Updater type and cleared in
        // finally.
        lock (typeof(Updater))
        {
            Updater.KeyOverride = "linux-x64";
            try
            {
                var i = Updater.Parse(Feed);
                Assert.Equal(new Version(1, 0, 1), i.Version);
                Assert.Equal("2025-01-02", i.Date);
                // French is chosen by TestEnv's initializer, which is why the French notes are
                // expected rather than the generic ones.
                Assert.Equal("fr", Lang.Current);
                Assert.Equal("Notes en français", i.Notes);
                // The relative url is resolved with Uri's rules against Updater.Site, so the
                // expected value is built the same way.
                Assert.Equal(new Uri(new Uri(Updater.Site), "pkg/ArchivePro-1.0.1-linux-x64.tar.gz").ToString(), i.Url);
                Assert.Equal("ABC123", i.Sha256);
                Assert.Equal(4242, i.Size);
                Assert.True(Updater.IsNewer(i));   // the program is 1.0.0

                Updater.KeyOverride = "mac-arm64";  // no block for it: no package
                Assert.Null(Updater.Parse(Feed).Url);
            }
            finally { Updater.KeyOverride = null; }
        }
    }

    [Fact]
    public void ApplyReplacesTheInstalledFilesAndKeepsTheOldOnes()
    {
        var folder = InstalledFolder();
        var pkg = Package(("ArchivePro", "new exe"), ("lib/Core.dll", "new core"), ("added.txt", "added"));
        using var site = Serve(pkg);
        var c = new OpCtx();
        // The hash passed in is computed over the exact bytes the local site serves, so the check
        // passes and the folder holding exe is updated.
        Updater.Apply(c, Info(site.Url, Sha(pkg)), exe: Path.Combine(folder, "ArchivePro"), appBundle: null, kind: "dossier");

        Assert.Equal("new exe", File.ReadAllText(Path.Combine(folder, "ArchivePro")));
        Assert.Equal("new core", File.ReadAllText(Path.Combine(folder, "lib", "Core.dll")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(folder, "added.txt")));
        // Each replaced file keeps its previous content under the same name plus .old, in the same
        // subfolder.
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(folder, "ArchivePro.old")));
        Assert.Equal("old core", File.ReadAllText(Path.Combine(folder, "lib", "Core.dll.old")));
        Assert.Equal("settings", File.ReadAllText(Path.Combine(folder, "keep.cfg")));   // not in the package
        if (!OperatingSystem.IsWindows())
            Assert.True(File.GetUnixFileMode(Path.Combine(folder, "ArchivePro")).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public void ApplyRefusesAWrongSha256AndReplacesNothing()
    {
        var folder = InstalledFolder();
        var pkg = Package(("ArchivePro", "new exe"), ("lib/Core.dll", "new core"));
        using var site = Serve(pkg);
        var c = new OpCtx();
        // Sixty-four zeros have the length of a SHA-256 hex digest but cannot match the package,
        // so only the hash comparison rejects it.
        var bad = new string('0', 64);
        var e = Assert.ThrowsAny<Exception>(() => Updater.Apply(c, Info(site.Url, bad),
            exe: Path.Combine(folder, "ArchivePro"), appBundle: null, kind: "dossier"));
        Assert.Contains("SHA-256", e.Message);

        Assert.Equal("old exe", File.ReadAllText(Path.Combine(folder, "ArchivePro")));
        Assert.Equal("old core", File.ReadAllText(Path.Combine(folder, "lib", "Core.dll")));
        // No .old file anywhere shows that nothing was moved aside before the check failed.
        Assert.Empty(Directory.GetFiles(folder, "*.old", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Only version, URL and hash are set; every other UpdateInfo member keeps its default.
    /// </summary>
    static UpdateInfo Info(string url, string sha)
        => new() { Version = new Version(1, 0, 1), Url = url, Sha256 = sha };

    /// <summary>
    /// Lays out a fresh folder like an install: the executable, lib/Core.dll, and keep.cfg, which
    /// no package in these tests contains.
    /// </summary>
    static string InstalledFolder()
    {
        var d = TestEnv.NewDir();
        Directory.CreateDirectory(Path.Combine(d, "lib"));
        File.WriteAllText(Path.Combine(d, "ArchivePro"), "old exe");
        File.WriteAllText(Path.Combine(d, "lib", "Core.dll"), "old core");
        File.WriteAllText(Path.Combine(d, "keep.cfg"), "settings");
        return d;
    }

    // A .tar.gz whose tree holds app/ArchivePro beside the rest of the files, as published.
    static byte[] Package(params (string path, string text)[] files)
    {
        var src = TestEnv.NewDir();
        var app = Path.Combine(src, "app");
        foreach (var (p, t) in files)
        {
            var f = Path.Combine(app, p);
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            File.WriteAllText(f, t);
            // The executable bit is set before packing so the tar entry carries it, and the Apply
            // test checks it on the installed file.
            if (!OperatingSystem.IsWindows() && p == "ArchivePro")
                File.SetUnixFileMode(f, File.GetUnixFileMode(f) | UnixFileMode.UserExecute);
        }
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the gzip stream is disposed, and that disposal must come
        // before ToArray so the gzip trailer is written. includeBaseDirectory makes every entry
        // start with app/.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            TarFile.CreateFromDirectory(app, gz, includeBaseDirectory: true);
        return ms.ToArray();
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase, so the digest is lowered to match the lowercase form
    /// used here.
    /// </summary>
    static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    // Serves one package on 127.0.0.1 until disposed.
    sealed class Site : IDisposable
    {
        readonly HttpListener l = new();
        public readonly string Url;
        public Site(byte[] body)
        {
            // Binding to port 0 lets the system pick a free port, which is read, released and then
            // handed to HttpListener.
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            var port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            l.Prefixes.Add($"http://127.0.0.1:{port}/");
            l.Start();
            Url = $"http://127.0.0.1:{port}/pkg/ArchivePro-1.0.1.tar.gz";
            // A background loop serves requests until the listener stops; GetContextAsync throwing
            // after Stop ends the loop.
            _ = Task.Run(async () =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext x;
                    try { x = await l.GetContextAsync(); } catch { return; }
                    // Only the package path returns the body, with its length set before writing;
                    // any other path gets 404.
                    if (x.Request.Url!.AbsolutePath == "/pkg/ArchivePro-1.0.1.tar.gz")
                    {
                        x.Response.ContentLength64 = body.Length;
                        await x.Response.OutputStream.WriteAsync(body);
                    }
                    else x.Response.StatusCode = 404;
                    x.Response.Close();
                }
            });
        }
        /// <summary>
        /// Errors during shutdown are swallowed, so disposing at the end of a test never fails it.
        /// </summary>
        public void Dispose() { try { l.Stop(); l.Close(); } catch { } }
    }

    static Site Serve(byte[] body) => new(body);
}
