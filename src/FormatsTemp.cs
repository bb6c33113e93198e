/*
 * Classifies files by extension alone. Detect maps a path to a writable Fmt. IsArchive accepts the
 * wider ReadExts list. StripExt removes an archive suffix to derive folder or archive names. Temp
 * hands out unique work folders under one per-process root, which CleanupAll removes at exit.
 * CreateOptions carries the settings for building an archive.
 */
using System;
using System.Collections.Generic;

namespace ArchivePro;

// Détection des formats par extension.
public static class Formats
{
    /// <summary>
    /// Names and Exts are parallel arrays, and Ext indexes Exts by the Fmt value, so their order
    /// must follow the order of the Fmt members.
    /// </summary>
    public static readonly string[] Names = { "ZIP", "7Z", "TAR", "TAR.GZ", "TAR.BZ2", "TAR.XZ", "TAR.ZST" };
    public static readonly string[] Exts = { ".zip", ".7z", ".tar", ".tar.gz", ".tar.bz2", ".tar.xz", ".tar.zst" };
    private static readonly string[] ReadExts = { ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz",
        ".tbz2", ".xz", ".txz", ".zst", ".tzst", ".lzma", ".tlz", ".cab", ".iso", ".jar", ".apk",
        ".cpio", ".lha", ".lzh", ".xar", ".001", ".war", ".xpi", ".pkg", ".deb", ".rpm", ".ar" };

    /// <summary>
    /// Compound tar suffixes are tested before plain ".tar". ".jar", ".war" and ".xpi" count as
    /// ZIP, and anything unlisted (".rar", a lone ".gz") is Other.
    /// </summary>
    public static Fmt Detect(string path)
    {
        var p = path.ToLowerInvariant();
        if (p.EndsWith(".tar.gz") || p.EndsWith(".tgz")) return Fmt.TarGz;
        if (p.EndsWith(".tar.bz2") || p.EndsWith(".tbz") || p.EndsWith(".tbz2")) return Fmt.TarBz2;
        if (p.EndsWith(".tar.xz") || p.EndsWith(".txz")) return Fmt.TarXz;
        if (p.EndsWith(".tar.zst") || p.EndsWith(".tzst")) return Fmt.TarZst;
        if (p.EndsWith(".tar")) return Fmt.Tar;
        if (p.EndsWith(".zip") || p.EndsWith(".jar") || p.EndsWith(".war") || p.EndsWith(".xpi")) return Fmt.Zip;
        if (p.EndsWith(".7z")) return Fmt.SevenZip;
        return Fmt.Other;
    }

    /// <summary>
    /// Plain suffix match, so "x.tar.gz" is accepted through ".gz" and "data.001" through ".001".
    /// </summary>
    public static bool IsArchive(string path)
    {
        var p = path.ToLowerInvariant();
        foreach (var e in ReadExts)
            if (p.EndsWith(e)) return true;
        return false;
    }

    public static string StripExt(string path)
    {
        var low = path.ToLowerInvariant();
        // Longer suffixes come first, so ".tar.gz" is removed whole rather than leaving ".tar";
        // only the first match is stripped; then any other extension an archive is read from.
        foreach (var e in new[] { ".tar.gz", ".tar.bz2", ".tar.xz", ".tar.zst", ".tgz", ".tbz2", ".tbz", ".txz", ".tzst", ".zip", ".7z", ".tar", ".rar", ".exe", ".sh", ".001" }.Concat(ReadExts))
            if (low.EndsWith(e)) return path.Substring(0, path.Length - e.Length);
        return path;
    }

    /// <summary>
    /// Fmt.Other falls back to ".zip".
    /// </summary>
    public static string Ext(Fmt f) => f == Fmt.Other ? ".zip" : Exts[(int)f];

    // .gz/.bz2/.xz isolés : un seul fichier compressé, pas une archive
    public static bool IsSingleCompressed(string path)
    {
        var p = path.ToLowerInvariant();
        // "notes.txt.gz" is Other and ends with ".gz", so it returns true; "a.tgz" is detected as
        // TarGz and returns false.
        if (Detect(p) != Fmt.Other) return false;
        return p.EndsWith(".gz") || p.EndsWith(".bz2") || p.EndsWith(".xz") || p.EndsWith(".zst") || p.EndsWith(".lzma") || p.EndsWith(".z");
    }
}

// Dossier de travail temporaire propre au processus, supprimé à la sortie.
public static class Temp
{
    /// <summary>
    /// The process id in the name keeps concurrent instances in separate roots.
    /// </summary>
    private static readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ArchivePro_" + Environment.ProcessId);

    public static string NewDir()
    {
        // Ten hex characters from a GUID in "N" format name each work folder.
        string d = System.IO.Path.Combine(Root, Guid.NewGuid().ToString("N").Substring(0, 10));
        System.IO.Directory.CreateDirectory(d);
        return d;
    }
    public static void Delete(string? d)
    { try { if (d != null && System.IO.Directory.Exists(d)) System.IO.Directory.Delete(d, true); } catch { } }
    public static void CleanupAll() => Delete(Root);
}

public class CreateOptions
{
    public string Path;
    public Fmt Format = Fmt.Zip;
    public int Level = 5;
    public string Password = null;
    public int Encryption;
    public string Comment = "";
    public long VolumeBytes;
    public bool DeleteAfter;
    public bool Sfx;
    public bool Separate;
    public bool Test;
    public List<string> Excludes = new();
    public bool SfxUnix;     // .sh pour Linux/Mac au lieu du .exe
}
