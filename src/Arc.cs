using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ArchivePro;

// Opérations sur les archives que les fenêtres appellent : lister, extraire, tester, créer,
// modifier, réparer, découper ; libarchive (LA) fait le travail sur les formats.
public static class Arc
{
    // ---------------------------------------------------------------- petits outils

    private static readonly string[] Units = { "o", "Ko", "Mo", "Go", "To" };

    /// <summary>"" for an unknown (negative) size; otherwise the largest unit that keeps the number under 1024.</summary>
    public static string Size(long bytes)
    {
        if (bytes < 0) return "";
        double v = bytes;
        int u = 0;
        while (v >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
        // Bytes are whole; other units get one decimal below 10.
        return v.ToString(u > 0 && v < 10 ? "0.0" : "0", CultureInfo.CurrentCulture) + " " + Lang.T(Units[u]);
    }

    /// <summary>Case-insensitive, in the current culture, with runs of digits compared as numbers.</summary>
    public static int CompareText(string a, string b) =>
        string.Compare(a, b, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);

    /// <summary>"*.txt; *.md": a regex matching a whole name against any of the patterns; an empty mask matches all.</summary>
    public static Regex Wildcards(string mask, bool caseSensitive)
    {
        var parts = mask.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0)
            .Select(p => Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".")).ToList();
        string rx = parts.Count == 0 ? ".*" : string.Join("|", parts);
        return new Regex("^(?:" + rx + ")$", (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant);
    }

    /// <summary>LC_ALL, else LANG ("fr_FR.UTF-8" gives fr-FR); the culture of the interface language when they name none .NET knows.</summary>
    public static CultureInfo LinuxCulture()
    {
        string v = Environment.GetEnvironmentVariable("LC_ALL");
        if (string.IsNullOrEmpty(v)) v = Environment.GetEnvironmentVariable("LANG");
        string name = (v ?? "").Split('.', '@')[0].Replace('_', '-');
        if (name.Length > 0 && name != "C" && name != "POSIX")
            try { return CultureInfo.GetCultureInfo(name, true); } catch (CultureNotFoundException) { }
        return CultureInfo.GetCultureInfo(Lang.Current);
    }

    // ---------------------------------------------------------------- volumes

    /// <summary>For "x.zip.001": the existing "x.zip.001", "x.zip.002"… up to the first missing number.</summary>
    public static List<string> Volumes(string first)
    {
        var list = new List<string>();
        string stem = first[..^3];
        for (int i = 1; File.Exists(stem + i.ToString("000")); i++) list.Add(stem + i.ToString("000"));
        return list;
    }

    public static void Join(OpCtx c, string first, string dest)
    {
        var vols = Volumes(first);
        if (vols.Count == 0) throw new FileNotFoundException(Lang.T("Chemin introuvable :\n{0}", first));
        long total = vols.Sum(v => new FileInfo(v).Length), done = 0;
        try
        {
            using var o = File.Create(dest);
            foreach (var v in vols)
            {
                c.Log(Path.GetFileName(v));
                using var i = File.OpenRead(v);
                Copy(c, i, o, long.MaxValue, n => { done += n; c.Progress = total > 0 ? done / (double)total : -1; });
            }
        }
        catch { try { File.Delete(dest); } catch { } throw; }
    }

    public static void Split(OpCtx c, string path, long volumeBytes, bool deleteSource)
    {
        var written = new List<string>();
        try
        {
            using (var i = File.OpenRead(path))
            {
                long total = i.Length;
                do
                {
                    string v = path + "." + (written.Count + 1).ToString("000");
                    written.Add(v);
                    c.Log(Path.GetFileName(v));
                    using var o = File.Create(v);
                    Copy(c, i, o, volumeBytes, _ => c.Progress = total > 0 ? i.Position / (double)total : -1);
                } while (i.Position < i.Length);
            }
            // Volumes left from an earlier, longer set would be joined after the new ones.
            foreach (var v in Volumes(path + ".001").Skip(written.Count)) File.Delete(v);
            if (deleteSource) File.Delete(path);
        }
        catch { foreach (var v in written) try { File.Delete(v); } catch { } throw; }
    }

    /// <summary>Copies up to max bytes, checking for cancel between blocks.</summary>
    private static void Copy(OpCtx c, Stream i, Stream o, long max, Action<long> progress)
    {
        var buf = new byte[1 << 20];
        int n;
        while (max > 0 && (n = i.Read(buf, 0, (int)Math.Min(buf.Length, max))) > 0)
        {
            c.Check();
            o.Write(buf, 0, n);
            max -= n;
            progress(n);
        }
    }

    // ---------------------------------------------------------------- lecture

    /// <summary>"./a/b/" and "/a/b" both give "a/b"; "." (an ISO image's root) gives "".</summary>
    private static string Norm(string p)
    {
        p = p.Replace('\\', '/');
        while (p.StartsWith("./")) p = p[2..];
        return p == "." ? "" : p.Trim('/');
    }

    private static bool IsZst(string path)
    {
        var p = path.ToLowerInvariant();
        return p.EndsWith(".zst") || p.EndsWith(".tzst");
    }

    /// <summary>
    /// Without libarchive's own zstd, a .zst is first decompressed by ZstdSharp into a temporary
    /// file, which is read in its place; tmp is that file's folder, to delete afterwards.
    /// </summary>
    private static string Readable(string path, out string tmp)
    {
        tmp = null;
        if (!IsZst(path) || (LA.Available && LA.NativeZstd)) return path;
        tmp = Temp.NewDir();
        string outp = Path.Combine(tmp, Formats.IsSingleCompressed(path) ? "data" : "data.tar");
        using (var i = File.OpenRead(path))
        using (var z = new ZstdSharp.DecompressionStream(i))
        using (var o = File.Create(outp)) z.CopyTo(o);
        return outp;
    }

    /// <summary>Runs visit on each entry of the archive, with the entry's normalised path.</summary>
    private static void Read(OpCtx c, string path, string pw, Action<LA.Reader, string> visit)
    {
        bool single = Formats.IsSingleCompressed(path);
        string real = Readable(path, out string tmp);
        try
        {
            using var r = new LA.Reader(real, pw, single);
            while (r.Next())
            {
                c.Check();
                // A single compressed file holds one entry, named after the file less its extension.
                visit(r, single ? Path.GetFileNameWithoutExtension(path) : Norm(r.Path));
                c.Progress = r.Progress;
            }
        }
        finally { Temp.Delete(tmp); }
    }

    public static List<Entry> List(OpCtx c, string path, string pw)
    {
        if (Formats.Detect(path) == Fmt.Zip)
        {
            var zip = ZipInfo.Read(path);
            foreach (var e in zip) e.Path = Norm(e.Path);
            return zip.Where(e => e.Path.Length > 0).ToList();
        }
        var list = new List<Entry>();
        bool single = Formats.IsSingleCompressed(path);
        Read(c, path, pw, (r, p) =>
        {
            var e = new Entry { Path = p, IsDir = r.Type == LA.IFDIR, Size = r.Size, Time = r.Time, Encrypted = r.Encrypted };
            // The decompressed length of a single file is only known by reading it.
            if (single) { e.Size = r.CopyTo(null, c); e.Time = File.GetLastWriteTime(path); }
            else r.Skip();
            if (p.Length > 0) list.Add(e);
        });
        return list;
    }

    /// <summary>
    /// pats: null for every entry, else the paths taken with what lies below them; strip: leading
    /// segments removed; ow: 0 replace, 1 keep existing, 2 replace older; flat: files only, bare names.
    /// </summary>
    public static void Extract(OpCtx c, string arc, string dest, List<string> pats, int strip, string pw, int ow, bool flat, bool noTimes)
    {
        Directory.CreateDirectory(dest);
        // Folder times and modes are set last, once nothing more is written inside them.
        var dirs = new List<(string path, DateTime time, int perm)>();
        Read(c, arc, pw, (r, p) =>
        {
            var parts = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
            bool take = pats == null || pats.Any(x => p == x || p.StartsWith(x + "/", StringComparison.Ordinal));
            int type = r.Type;
            // Nothing is written above dest.
            if (!take || parts.Length <= strip || parts.Contains("..") || (flat && type == LA.IFDIR)) { r.Skip(); return; }
            string rel = flat ? parts[^1] : string.Join(Path.DirectorySeparatorChar, parts.Skip(strip));
            string target = Path.Combine(dest, rel);
            if (type == LA.IFDIR)
            {
                Directory.CreateDirectory(target);
                dirs.Add((target, r.Time, r.Perm));
                r.Skip();
                return;
            }
            bool exists = File.Exists(target) || new FileInfo(target).LinkTarget != null;
            if (exists && (ow == 1 || (ow == 2 && r.Time <= File.GetLastWriteTime(target)))) { r.Skip(); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (exists) File.Delete(target);
            c.Log(rel);
            if (type == LA.IFLNK && !OperatingSystem.IsWindows())
            {
                File.CreateSymbolicLink(target, r.LinkTarget);
                r.Skip();
                return;
            }
            try { using var o = File.Create(target); r.CopyTo(o, c); }
            catch { try { File.Delete(target); } catch { } throw; }
            if (!OperatingSystem.IsWindows() && r.Perm != 0) File.SetUnixFileMode(target, (UnixFileMode)(r.Perm & 0x1FF));
            if (!noTimes && r.Time > DateTime.MinValue) File.SetLastWriteTime(target, r.Time);
        });
        for (int i = dirs.Count - 1; i >= 0; i--)
        {
            var (d, time, perm) = dirs[i];
            if (!OperatingSystem.IsWindows() && perm != 0) File.SetUnixFileMode(d, (UnixFileMode)(perm & 0x1FF));
            if (!noTimes && time > DateTime.MinValue) Directory.SetLastWriteTime(d, time);
        }
    }

    /// <summary>Reads every entry to its end and writes nothing; the first damaged entry is named in the error.</summary>
    public static void Test(OpCtx c, string path, string pw)
    {
        Read(c, path, pw, (r, p) =>
        {
            c.Log(p);
            try { r.CopyTo(null, c); }
            catch (ArchiveException x) { throw new ArchiveException(p + " : " + x.Message); }
        });
    }

    /// <summary>The ZIP comment, or "" when it cannot be read.</summary>
    public static string SafeComment(string path)
    {
        try { return ZipInfo.ReadComment(path); } catch { return ""; }
    }

    // ---------------------------------------------------------------- écriture

    public static void Create(OpCtx c, string outPath, CreateOptions o, IList<string> items)
    {
        var skip = o.Excludes.Count > 0 ? Wildcards(string.Join(";", o.Excludes), false) : null;
        var all = new List<(string full, string name, bool dir)>();
        void Walk(string full, string name)
        {
            if (skip != null && skip.IsMatch(Path.GetFileName(full))) return;
            bool dir = Directory.Exists(full);
            all.Add((full, name, dir));
            // A linked folder goes in as an empty folder, so a link loop cannot recurse forever.
            if (dir && new DirectoryInfo(full).LinkTarget == null)
                foreach (var sub in Directory.GetFileSystemEntries(full).OrderBy(x => x, StringComparer.Ordinal))
                    Walk(sub, name + "/" + Path.GetFileName(sub));
        }
        foreach (var it in items)
        {
            string t = it.TrimEnd(Path.DirectorySeparatorChar);
            Walk(t, Path.GetFileName(t));
        }

        long total = all.Where(f => !f.dir).Sum(f => new FileInfo(f.full).Length), done = 0;
        // Without libarchive's zstd, the tar is written first and compressed by ZstdSharp.
        bool managedZst = o.Format == Fmt.TarZst && !(LA.Available && LA.NativeZstd);
        string tmp = managedZst ? Temp.NewDir() : null;
        string target = managedZst ? Path.Combine(tmp, "data.tar") : outPath;
        try
        {
            if (all.Count == 0 && o.Format == Fmt.Zip) { ZipInfo.WriteEmpty(outPath); return; }
            using (var w = new LA.Writer(target, managedZst ? Fmt.Tar : o.Format, o.Level, o.Format == Fmt.Zip ? o.Password : null, o.Encryption))
            {
                foreach (var (full, name, dir) in all)
                {
                    c.Check();
                    c.Log("a " + name);
                    int mode = OperatingSystem.IsWindows() ? (dir ? 0x1ED : 0x1A4) : (int)File.GetUnixFileMode(full);
                    if (dir) { w.Add(name, true, Directory.GetLastWriteTimeUtc(full), mode, null, c, null); continue; }
                    using var s = File.OpenRead(full);
                    w.Add(name, false, File.GetLastWriteTimeUtc(full), mode, s, c, n => { done += n; c.Progress = total > 0 ? done / (double)total : -1; });
                }
                w.Close();
            }
            if (managedZst)
            {
                using var i = File.OpenRead(target);
                using var zo = File.Create(outPath);
                using var z = new ZstdSharp.CompressionStream(zo, Math.Max(1, o.Level));
                Copy(c, i, z, long.MaxValue, _ => { });
            }
        }
        catch { try { File.Delete(outPath); } catch { } throw; }
        finally { Temp.Delete(tmp); }
    }

    /// <summary>Copies the file or folder item into dir (created when missing), replacing files of the same name.</summary>
    public static void CopyInto(string item, string dir)
    {
        Directory.CreateDirectory(dir);
        string to = Path.Combine(dir, Path.GetFileName(item.TrimEnd(Path.DirectorySeparatorChar)));
        if (!Directory.Exists(item)) { File.Copy(item, to, true); return; }
        Directory.CreateDirectory(to);
        foreach (var sub in Directory.GetFileSystemEntries(item)) CopyInto(sub, to);
    }

    /// <summary>The full paths of the files and folders directly inside dir.</summary>
    public static List<string> TopItems(string dir) =>
        Directory.GetFileSystemEntries(dir).OrderBy(x => x, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Extracts the archive, lets modify change the folder, then writes it again in the archive's
    /// own format; the original is replaced only once the new one is complete.
    /// </summary>
    public static void Repack(OpCtx c, string arc, string pw, bool encrypt, Action<string> modify)
    {
        string tmp = Temp.NewDir();
        try
        {
            string d = Path.Combine(tmp, "d");
            Extract(c, arc, d, null, 0, pw, 0, false, false);
            modify(d);
            var fmt = Formats.Detect(arc);
            string comment = fmt == Fmt.Zip ? SafeComment(arc) : "";
            // A ZIP is encrypted as it was: entries encrypted without AES stay ZipCrypto.
            int encryption = fmt == Fmt.Zip && ZipInfo.Read(arc).Any(e => e.Encrypted && e.Method != "AES") ? 2 : 0;
            string outp = Path.Combine(tmp, Path.GetFileName(arc));
            Create(c, outp, new CreateOptions { Format = fmt, Password = encrypt ? pw : null, Encryption = encryption }, TopItems(d));
            if (comment.Length > 0) ZipInfo.WriteComment(outp, comment);
            File.Move(outp, arc, true);
        }
        finally { Temp.Delete(tmp); }
    }

    /// <summary>
    /// Keeps every file of a damaged archive whose data reads whole, going on past damage as far as
    /// libarchive can, and writes them to outPath; returns how many were recovered.
    /// </summary>
    public static int Repair(OpCtx c, string path, string pw, string outPath)
    {
        string tmp = Temp.NewDir();
        try
        {
            string src = path;
            // A ZIP whose central directory cannot be read is read from its local headers: without
            // its end record, libarchive falls back to them.
            if (Formats.Detect(path) == Fmt.Zip && !ReadsCentral(path))
            {
                src = Path.Combine(tmp, Path.GetFileName(path));
                File.Copy(path, src);
                using var f = new FileStream(src, FileMode.Open);
                try { f.SetLength(ZipInfo.FindEocd(f, out _, out long start) + start); }
                catch (InvalidDataException) { }
            }
            string d = Path.Combine(tmp, "d");
            Directory.CreateDirectory(d);
            int found = 0;
            try
            {
                Read(c, src, pw, (r, p) =>
                {
                    var parts = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0 || parts.Contains("..")) { r.Skip(); return; }
                    string target = Path.Combine(d, string.Join(Path.DirectorySeparatorChar, parts));
                    if (r.Type == LA.IFDIR) { Directory.CreateDirectory(target); r.Skip(); return; }
                    if (r.Type != LA.IFREG) { r.Skip(); return; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    try
                    {
                        using (var o = File.Create(target)) r.CopyTo(o, c);
                        if (r.Time > DateTime.MinValue) File.SetLastWriteTime(target, r.Time);
                        c.Log(p);
                        found++;
                    }
                    catch (ArchiveException x)
                    {
                        // A damaged entry is left out, and reading goes on with the next one.
                        File.Delete(target);
                        c.Log(p + " : " + x.Message);
                    }
                });
            }
            // Damage that stops libarchive ends the reading; what was read so far is kept.
            catch (ArchiveException x) { c.Log(x.Message); }
            var fmt = Formats.Detect(outPath);
            Create(c, outPath, new CreateOptions { Format = fmt == Fmt.Other ? Fmt.Zip : fmt }, TopItems(d));
            return found;
        }
        finally { Temp.Delete(tmp); }
    }

    private static bool ReadsCentral(string path)
    {
        try { return ZipInfo.Read(path).Count > 0; } catch { return false; }
    }
}
