using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ArchivePro;

// Lecture et écriture au-dessus des fonctions de libarchive liées par Bind (Archive.cs).
public static unsafe partial class LA
{
    /// <summary>libarchive's version with the libraries it was built with, or "" when it is absent.</summary>
    public static string Version
    {
        get
        {
            Init();
            if (lib == 0) return "";
            return Str((nint)version_details != 0 ? version_details() : version_string()) ?? "";
        }
    }

    [DllImport("libc", EntryPoint = "setlocale")]
    private static extern nint setlocale(int category, string locale);

    /// <summary>
    /// Sets the C library's LC_CTYPE to a UTF-8 locale so libarchive converts names as UTF-8; when
    /// none is found, the _utf8 entry functions are used instead.
    /// </summary>
    private static void UseUtf8Locale()
    {
        int ctype = OperatingSystem.IsMacOS() ? 2 : 0;
        try
        {
            // The user's own locale first, then the ones found on most systems.
            foreach (var name in new[] { "", "C.UTF-8", "C.utf8", "en_US.UTF-8", "UTF-8" })
            {
                string got = Str(setlocale(ctype, name));
                if (got != null && (got.Contains("UTF-8", StringComparison.OrdinalIgnoreCase) || got.Contains("utf8", StringComparison.OrdinalIgnoreCase)))
                { utf8Locale = true; return; }
            }
        }
        catch { }
    }

    /// <summary>Without a UTF-8 locale (and always on Windows), names go through the _utf8 functions.</summary>
    private static bool Utf8Functions => !utf8Locale && (nint)entry_pathname_utf8 != 0;

    private static Exception Fail(nint a, bool encrypted = false)
    {
        string m = Str(error_string(a)) ?? "libarchive";
        // A missing or wrong passphrase, or a failure inside an encrypted entry, asks for the password,
        // unless libarchive does not support that encryption ("not supported"): no password helps then.
        return m.Contains("passphrase", StringComparison.OrdinalIgnoreCase) || (encrypted && !m.Contains("support", StringComparison.OrdinalIgnoreCase)) ? new PasswordException() : new ArchiveException(m);
    }

    /// <summary>One archive opened for reading, entry after entry.</summary>
    public sealed class Reader : IDisposable
    {
        private nint a, e;
        private readonly long length;

        /// <summary>raw: a single compressed file, read as one entry.</summary>
        public Reader(string path, string pw, bool raw)
        {
            Init();
            if (lib == 0) throw new ArchiveException(MissingMessage());
            length = new FileInfo(path).Length;
            a = read_new();
            read_support_filter_all(a);
            if (raw && (nint)read_support_format_raw != 0) read_support_format_raw(a);
            else read_support_format_all(a);
            if (!string.IsNullOrEmpty(pw) && (nint)read_add_passphrase != 0)
                fixed (byte* p = Z(pw)) read_add_passphrase(a, p);
            int r;
            if ((nint)read_open_filename_w != 0) fixed (char* p = path) r = read_open_filename_w(a, p, 65536);
            else fixed (byte* p = Z(path)) r = read_open_filename(a, p, 65536);
            if (r < WARN) { var x = Fail(a); Dispose(); throw x; }
        }

        /// <summary>Moves to the next entry; false at the end of the archive.</summary>
        public bool Next()
        {
            nint h;
            e = 0;
            int r = read_next_header(a, &h);
            if (r == EOF) return false;
            if (r < WARN) throw Fail(a);
            e = h;
            return true;
        }

        public string Path
        {
            get
            {
                string s = Utf8Functions ? Str(entry_pathname_utf8(e)) : null;
                return s ?? Str(entry_pathname(e)) ?? "";
            }
        }
        public string LinkTarget => (Utf8Functions ? Str(entry_symlink_utf8(e)) : null) ?? Str(entry_symlink(e));
        public int Type => entry_filetype(e) & IFMT;
        public long Size => entry_size_is_set(e) != 0 ? entry_size(e) : 0;
        public DateTime Time => entry_mtime_is_set(e) != 0 ? DateTimeOffset.FromUnixTimeSeconds(entry_mtime(e)).LocalDateTime : DateTime.MinValue;
        public int Perm => entry_perm(e);
        public bool Encrypted => (nint)entry_is_encrypted != 0 && entry_is_encrypted(e) != 0;

        /// <summary>Share of the file read so far, or -1 when libarchive cannot tell.</summary>
        public double Progress => (nint)filter_bytes == 0 || length <= 0 ? -1 : Math.Min(1, filter_bytes(a, -1) / (double)length);

        /// <summary>Reads the entry's data to its end into o (null: nothing is written); returns its length.</summary>
        public long CopyTo(Stream o, OpCtx c)
        {
            long n = 0;
            while (true)
            {
                nint buf; nuint size; long off;
                int r = read_data_block(a, &buf, &size, &off);
                if (r == EOF) return n;
                // A data warning is a CRC or size mismatch: the entry is damaged.
                if (r < OK) throw Fail(a, Encrypted);
                c.Check();
                if (o != null)
                {
                    // Sparse files leave holes: the next block starts further on.
                    if (o.Position != off) o.Position = off;
                    o.Write(new ReadOnlySpan<byte>((void*)buf, (int)size));
                }
                n += (long)size;
                c.Progress = Progress;
            }
        }

        public void Skip() { if (read_data_skip(a) < WARN) throw Fail(a, Encrypted); }

        public void Dispose() { if (a != 0) read_free(a); a = 0; }
    }

    /// <summary>One archive being written.</summary>
    public sealed class Writer : IDisposable
    {
        private nint a;

        /// <summary>encryption (ZIP with a password): 0 AES-256, 1 AES-128, 2 ZipCrypto.</summary>
        public Writer(string path, Fmt f, int level, string pw, int encryption)
        {
            Init();
            if (lib == 0) throw new ArchiveException(MissingMessage());
            a = write_new();
            try
            {
                string lv = level.ToString();
                switch (f)
                {
                    case Fmt.SevenZip:
                        if ((nint)set_format_7zip == 0) throw new ArchiveException(Lang.T("Fonction absente de libarchive : {0}", "archive_write_set_format_7zip"));
                        Check(set_format_7zip(a));
                        if (level == 0) Option("7zip", "compression", "store"); else Option("7zip", "compression-level", lv);
                        break;
                    case Fmt.Tar: case Fmt.TarGz: case Fmt.TarBz2: case Fmt.TarXz: case Fmt.TarZst:
                        Check(set_format_pax_restricted(a));
                        // bzip2 and zstd know no level 0.
                        if (f == Fmt.TarGz) { Check(add_filter_gzip(a)); Option("gzip", "compression-level", lv); }
                        if (f == Fmt.TarBz2) { Filter(add_filter_bzip2, "bzip2"); Option("bzip2", "compression-level", Math.Max(1, level).ToString()); }
                        if (f == Fmt.TarXz) { Filter(add_filter_xz, "xz"); Option("xz", "compression-level", lv); }
                        if (f == Fmt.TarZst) { Filter(add_filter_zstd, "zstd"); Option("zstd", "compression-level", Math.Max(1, level).ToString()); }
                        break;
                    default:
                        Check(set_format_zip(a));
                        if (level == 0) Option("zip", "compression", "store"); else Option("zip", "compression-level", lv);
                        if (!string.IsNullOrEmpty(pw))
                        {
                            Option("zip", "encryption", encryption == 1 ? "aes128" : encryption == 2 ? "zipcrypt" : "aes256");
                            fixed (byte* p = Z(pw)) Check(write_set_passphrase(a, p));
                        }
                        break;
                }
                // No padding after the last entry, so a compressed stream ends where its data ends.
                if ((nint)write_set_bytes_in_last_block != 0) write_set_bytes_in_last_block(a, 1);
                int r;
                if ((nint)write_open_filename_w != 0) fixed (char* p = path) r = write_open_filename_w(a, p);
                else fixed (byte* p = Z(path)) r = write_open_filename(a, p);
                Check(r);
            }
            catch { Dispose(); throw; }
        }

        private void Check(int r) { if (r < WARN) throw Fail(a); }

        private void Filter(delegate* unmanaged[Cdecl]<nint, int> add, string name)
        {
            if ((nint)add == 0) throw new ArchiveException(Lang.T("Fonction absente de libarchive : {0}", "archive_write_add_filter_" + name));
            Check(add(a));
        }

        private void Option(string module, string key, string value)
        {
            fixed (byte* m = Z(module)) fixed (byte* k = Z(key)) fixed (byte* v = Z(value))
                Check(write_set_option(a, m, k, v));
        }

        /// <summary>Writes one entry: a folder (data null) or a file whose bytes come from data.</summary>
        public void Add(string name, bool dir, DateTime mtimeUtc, int perm, Stream data, OpCtx c, Action<long> progress)
        {
            nint e = entry_new();
            try
            {
                if ((nint)entry_copy_pathname_w != 0) fixed (char* p = name) entry_copy_pathname_w(e, p);
                else if (Utf8Functions && (nint)entry_set_pathname_utf8 != 0) fixed (byte* p = Z(name)) entry_set_pathname_utf8(e, p);
                else fixed (byte* p = Z(name)) entry_set_pathname(e, p);
                entry_set_filetype(e, (uint)(dir ? IFDIR : IFREG));
                entry_set_perm(e, (uint)(perm & 0xFFF));
                entry_set_size(e, dir ? 0 : data.Length);
                entry_set_mtime(e, new DateTimeOffset(DateTime.SpecifyKind(mtimeUtc, DateTimeKind.Utc)).ToUnixTimeSeconds(), 0);
                Check(write_header(a, e));
                if (!dir)
                {
                    var buf = new byte[65536];
                    int n;
                    while ((n = data.Read(buf, 0, buf.Length)) > 0)
                    {
                        c.Check();
                        fixed (byte* p = buf)
                            if (write_data(a, p, (nuint)n) < 0) throw Fail(a);
                        progress?.Invoke(n);
                    }
                }
                Check(write_finish_entry(a));
            }
            finally { entry_free(e); }
        }

        public void Close() => Check(write_close(a));

        public void Dispose() { if (a != 0) write_free(a); a = 0; }
    }
}
