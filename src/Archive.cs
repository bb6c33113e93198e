/*
 * Binds libarchive at run time through NativeLibrary and keeps each export as an unmanaged Cdecl
 * function pointer in a static field. Init tries the candidate paths for the current OS in order
 * and keeps the first handle that loads. Bind then resolves the exports: a missing required export
 * aborts binding and resets lib to zero, while a missing optional export is left as a null pointer
 * that callers must test. Available, NativeZstd and MissingMessage read the state Init leaves
 * behind, and Str turns the NUL-terminated strings the library returns into managed strings.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ArchivePro;

namespace ArchivePro;

public static unsafe partial class LA
{
    /// <summary>
    /// Status codes from libarchive calls: EOF ends header iteration, WARN still carries a usable
    /// result, and FAILED or FATAL mean the handle's error string holds the cause.
    /// </summary>
    public const int OK = 0, EOF = 1, RETRY = -10, WARN = -20, FAILED = -25, FATAL = -30;

    /// <summary>
    /// File-type bits in the form entry_filetype returns them, so compare only after masking with
    /// IFMT: 0xA1FF &amp; 0xF000 gives 0xA000, a symbolic link.
    /// </summary>
    public const int IFMT = 0xF000, IFREG = 0x8000, IFDIR = 0x4000, IFLNK = 0xA000;

    /// <summary>
    /// Zero until a candidate loads, and zero again if Bind throws, so every check of lib != 0
    /// means loaded and fully bound.
    /// </summary>
    private static nint lib;
    /// <summary>
    /// Text that MissingMessage appends: either the list of paths tried or the message of the
    /// exception thrown while binding.
    /// </summary>
    private static string loadError;

    /// <summary>
    /// Every pointer below is null until Bind runs. Those resolved through Opt stay null when the
    /// installed library lacks the export, so a caller must test (nint)ptr != 0 before invoking
    /// one, as NativeZstd does for add_filter_zstd.
    /// </summary>
    private static delegate* unmanaged[Cdecl] <nint> read_new;
    private static delegate* unmanaged[Cdecl] <nint, int> read_support_filter_all, read_support_format_all;
    private static delegate* unmanaged[Cdecl] <nint, int> read_support_format_raw, read_free, read_data_skip;
    private static delegate* unmanaged[Cdecl] <nint, int> read_has_encrypted;
    private static delegate* unmanaged[Cdecl] <nint, byte*, int> read_add_passphrase;
    private static delegate* unmanaged[Cdecl] <nint, byte*, nuint, int> read_open_filename;
    /// <summary>
    /// Only ever bound on Windows, so on other systems it is always null and the narrow open must
    /// be used.
    /// </summary>
    private static delegate* unmanaged[Cdecl] <nint, char*, nuint, int> read_open_filename_w;
    private static delegate* unmanaged[Cdecl] <nint, nint*, int> read_next_header;
    private static delegate* unmanaged[Cdecl] <nint, nint*, nuint*, long*, int> read_data_block;
    private static delegate* unmanaged[Cdecl] <nint> write_new;
    private static delegate* unmanaged[Cdecl] <nint, int> set_format_zip, set_format_7zip, set_format_pax_restricted;
    private static delegate* unmanaged[Cdecl] <nint, int> add_filter_gzip, add_filter_bzip2, add_filter_xz, add_filter_zstd;
    private static delegate* unmanaged[Cdecl] <nint, int> write_close, write_free, write_finish_entry;
    private static delegate* unmanaged[Cdecl] <nint, byte*, byte*, byte*, int> write_set_option;
    private static delegate* unmanaged[Cdecl] <nint, byte*, int> write_set_passphrase;
    private static delegate* unmanaged[Cdecl] <nint, byte*, int> write_open_filename;
    private static delegate* unmanaged[Cdecl] <nint, char*, int> write_open_filename_w;
    private static delegate* unmanaged[Cdecl] <nint, nint, int> write_header;
    private static delegate* unmanaged[Cdecl] <nint, byte*, nuint, nint> write_data;
    private static delegate* unmanaged[Cdecl] <nint, int, int> write_set_bytes_in_last_block;

    private static delegate* unmanaged[Cdecl] <nint> entry_new;
    private static delegate* unmanaged[Cdecl] <nint, void> entry_free;
    private static delegate* unmanaged[Cdecl] <nint, nint> entry_pathname;
    private static delegate* unmanaged[Cdecl] <nint, nint> entry_pathname_utf8;
    private static delegate* unmanaged[Cdecl] <nint, nint> entry_symlink;
    private static delegate* unmanaged[Cdecl] <nint, nint> entry_symlink_utf8;
    private static delegate* unmanaged[Cdecl] <nint, byte*, void> entry_set_pathname;
    private static delegate* unmanaged[Cdecl] <nint, byte*, void> entry_set_pathname_utf8;
    private static delegate* unmanaged[Cdecl] <nint, char*, void> entry_copy_pathname_w;
    private static bool utf8Locale;
    private static delegate* unmanaged[Cdecl] <nint, long> entry_size, entry_mtime;
    private static delegate* unmanaged[Cdecl] <nint, int> entry_size_is_set, entry_mtime_is_set, entry_filetype, entry_perm;
    private static delegate* unmanaged[Cdecl] <nint, int> entry_is_encrypted;
    private static delegate* unmanaged[Cdecl] <nint, long, void> entry_set_size;
    private static delegate* unmanaged[Cdecl] <nint, uint, void> entry_set_filetype;
    private static delegate* unmanaged[Cdecl] <nint, uint, void> entry_set_perm;
    private static delegate* unmanaged[Cdecl] <nint, long, nint, void> entry_set_mtime;

    private static delegate* unmanaged[Cdecl] <nint, nint> error_string;
    private static delegate* unmanaged[Cdecl] <nint> version_details, version_string;

    /// <summary>
    /// Optional, so it can be null even after a successful bind.
    /// </summary>
    private static delegate* unmanaged[Cdecl] <nint, int, long> filter_bytes;

    /// <summary>Where libarchive was found, or "" when it was not.</summary>
    public static string LibraryPath { get; private set; } = "";

    /// <summary>
    /// Init stops at the first name that loads, so the order is a priority list. On Windows the
    /// copy in the system directory comes before bare names that the loader searches for. On macOS
    /// the system path comes first. On Linux bare sonames come before fixed distribution paths.
    /// </summary>
    private static string[] Candidates()
    {
        if (OperatingSystem.IsWindows())
            return new[]
            {
                System.IO.Path.Combine(Environment.SystemDirectory, "archiveint.dll"),
                "archive.dll", "libarchive.dll",
            };
        if (OperatingSystem.IsMacOS())
            return new[]
            {
                "/usr/lib/libarchive.2.dylib",
                "/opt/homebrew/opt/libarchive/lib/libarchive.13.dylib",
                "/usr/local/opt/libarchive/lib/libarchive.13.dylib",
                "libarchive.2.dylib",
            };
        return new[]
        {
            "libarchive.so.13", "libarchive.so",
            "/usr/lib/x86_64-linux-gnu/libarchive.so.13",
            "/usr/lib64/libarchive.so.13",
            "/usr/lib/libarchive.so.13",
        };
    }

    /// <summary>True once libarchive is bound and answers.</summary>
    public static bool Available { get { Init(); return lib != 0; } }

    /// <summary>Force managed ZSTD (ZstdSharp) instead of libarchive's native decoder.</summary>
    public static bool ForceManagedZstd;

    /// <summary>True when libarchive can write .zst itself and the managed decoder is not forced.</summary>
    public static bool NativeZstd =>
        !ForceManagedZstd && (nint)add_filter_zstd != 0 && Version.IndexOf("zstd", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Tells a Linux user how to get it, rather than a bare DLL-not-found.</summary>
    public static string MissingMessage()
    {
        // On Linux only the lead-in is passed to Lang.T. The package commands are appended as they
        // stand, and loadError comes last.
        if (OperatingSystem.IsLinux())
            return Lang.T("La bibliothèque libarchive est introuvable sur cet ordinateur.\n\n" +
                          "Installe-la avec le gestionnaire de paquets, par exemple :\n") +
                   "  Ubuntu, Debian, Mint : sudo apt install libarchive13\n" +
                   "  Fedora : sudo dnf install libarchive\n" +
                   "  Arch : sudo pacman -S libarchive\n" +
                   "  openSUSE : sudo zypper install libarchive13\n\n" + loadError;
        return Lang.T("La bibliothèque d'archives du système (libarchive) est introuvable.\n\n{0}", loadError);
    }

    /// <summary>
    /// Double-checked initialisation. The volatile flag lets later calls return without taking the
    /// lock, and the second check inside the lock keeps two threads that both saw false from
    /// loading twice.
    /// </summary>
    private static readonly object initLock = new();
    private static volatile bool inited;
    public static void Init()
    {
        if (inited) return;
        lock (initLock)
        {
            if (inited) return;
            // Runs before any library is loaded, and only on systems other than Windows.
            if (!OperatingSystem.IsWindows()) UseUtf8Locale();

            foreach (var name in Candidates())
                if (NativeLibrary.TryLoad(name, out lib)) { LibraryPath = name; break; }
            // When nothing loads, the full candidate list becomes the error text and the flag is
            // still set, so later calls neither retry nor block.
            if (lib == 0) { loadError = Lang.T("Essayé : {0}", string.Join(", ", Candidates())); inited = true; return; }
            try { Bind(); }
            catch (Exception e) { loadError = e.Message; lib = 0; }
            // Set only once loading and binding are over, so the fast path never sees a library
            // still being bound; a failed load is never retried, later callers just see lib == 0
            // and loadError.
            inited = true;
        }
    }

    /// <summary>
    /// For exports every caller relies on. The exception aborts Bind and is caught in Init, where
    /// its message becomes loadError.
    /// </summary>
    private static nint Req(string name)
    {
        return NativeLibrary.TryGetExport(lib, name, out nint p) ? p : throw new EntryPointNotFoundException(Lang.T("Fonction absente de libarchive : {0}", name));
    }

    /// <summary>
    /// For exports added in later libarchive releases. Zero becomes a null function pointer instead
    /// of an error.
    /// </summary>
    private static nint Opt(string name) => NativeLibrary.TryGetExport(lib, name, out nint p) ? p : 0;

    /// <summary>
    /// Each cast fixes the argument and return types that the call sites will use, so it must match
    /// libarchive's C prototype. The first missing Req export throws, and fields after it stay
    /// unassigned.
    /// </summary>
    private static void Bind()
    {
        read_new = (delegate* unmanaged[Cdecl]<nint>)Req("archive_read_new");
        read_support_filter_all = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_read_support_filter_all");
        read_support_format_all = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_read_support_format_all");
        read_support_format_raw = (delegate* unmanaged[Cdecl]<nint, int>)Opt("archive_read_support_format_raw");
        read_free = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_read_free");
        read_data_skip = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_read_data_skip");
        read_has_encrypted = (delegate* unmanaged[Cdecl]<nint, int>)Opt("archive_read_has_encrypted_entries");
        read_add_passphrase = (delegate* unmanaged[Cdecl]<nint, byte*, int>)Opt("archive_read_add_passphrase");
        read_open_filename = (delegate* unmanaged[Cdecl]<nint, byte*, nuint, int>)Req("archive_read_open_filename");
        // On Windows the narrow open treats names as ANSI; the _w open passes them as UTF-16 end to end.
        read_open_filename_w = (delegate* unmanaged[Cdecl]<nint, char*, nuint, int>)(OperatingSystem.IsWindows() ? Opt("archive_read_open_filename_w") : 0);
        read_next_header = (delegate* unmanaged[Cdecl]<nint, nint*, int>)Req("archive_read_next_header");
        read_data_block = (delegate* unmanaged[Cdecl]<nint, nint*, nuint*, long*, int>)Req("archive_read_data_block");
        write_new = (delegate* unmanaged[Cdecl]<nint>)Req("archive_write_new");
        set_format_zip = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_write_set_format_zip");
        set_format_7zip = (delegate* unmanaged[Cdecl]<nint, int>)Opt("archive_write_set_format_7zip");
        set_format_pax_restricted = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_write_set_format_pax_restricted");
        add_filter_gzip = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_write_add_filter_gzip");
        add_filter_bzip2 = (delegate* unmanaged[Cdecl]<nint, int>)Opt("archive_write_add_filter_bzip2");
        add_filter_xz = (delegate* unmanaged[Cdecl]<nint, int>)Opt("archive_write_add_filter_xz");
        add_filter_zstd = (delegate* unmanaged[Cdecl]<nint, int>)Opt("archive_write_add_filter_zstd");
        write_close = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_write_close");
        write_free = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_write_free");
        write_finish_entry = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_write_finish_entry");
        write_set_option = (delegate* unmanaged[Cdecl]<nint, byte*, byte*, byte*, int>)Req("archive_write_set_option");
        write_set_passphrase = (delegate* unmanaged[Cdecl]<nint, byte*, int>)Opt("archive_write_set_passphrase");
        write_open_filename = (delegate* unmanaged[Cdecl]<nint, byte*, int>)Req("archive_write_open_filename");
        // Like the read side, the wide open is looked up only on Windows.
        write_open_filename_w = (delegate* unmanaged[Cdecl]<nint, char*, int>)(OperatingSystem.IsWindows() ? Opt("archive_write_open_filename_w") : 0);
        write_header = (delegate* unmanaged[Cdecl]<nint, nint, int>)Req("archive_write_header");
        write_data = (delegate* unmanaged[Cdecl]<nint, byte*, nuint, nint>)Req("archive_write_data");
        write_set_bytes_in_last_block = (delegate* unmanaged[Cdecl]<nint, int, int>)Opt("archive_write_set_bytes_in_last_block");

        entry_new = (delegate* unmanaged[Cdecl]<nint>)Req("archive_entry_new");
        entry_free = (delegate* unmanaged[Cdecl]<nint, void>)Req("archive_entry_free");
        entry_pathname = (delegate* unmanaged[Cdecl]<nint, nint>)Req("archive_entry_pathname");
        entry_pathname_utf8 = (delegate* unmanaged[Cdecl]<nint, nint>)Opt("archive_entry_pathname_utf8");
        entry_symlink = (delegate* unmanaged[Cdecl]<nint, nint>)Req("archive_entry_symlink");
        entry_symlink_utf8 = (delegate* unmanaged[Cdecl]<nint, nint>)Opt("archive_entry_symlink_utf8");
        entry_set_pathname = (delegate* unmanaged[Cdecl]<nint, byte*, void>)Req("archive_entry_set_pathname");
        entry_set_pathname_utf8 = (delegate* unmanaged[Cdecl]<nint, byte*, void>)Opt("archive_entry_set_pathname_utf8");
        // Wide-path setter, bound only on Windows and optional there.
        entry_copy_pathname_w = (delegate* unmanaged[Cdecl]<nint, char*, void>)(OperatingSystem.IsWindows() ? Opt("archive_entry_copy_pathname_w") : 0);
        entry_size = (delegate* unmanaged[Cdecl]<nint, long>)Req("archive_entry_size");
        entry_mtime = (delegate* unmanaged[Cdecl]<nint, long>)Req("archive_entry_mtime");
        entry_size_is_set = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_entry_size_is_set");
        entry_mtime_is_set = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_entry_mtime_is_set");
        entry_filetype = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_entry_filetype");
        entry_perm = (delegate* unmanaged[Cdecl]<nint, int>)Req("archive_entry_perm");
        entry_is_encrypted = (delegate* unmanaged[Cdecl]<nint, int>)Opt("archive_entry_is_encrypted");
        entry_set_size = (delegate* unmanaged[Cdecl]<nint, long, void>)Req("archive_entry_set_size");
        entry_set_filetype = (delegate* unmanaged[Cdecl]<nint, uint, void>)Req("archive_entry_set_filetype");
        entry_set_perm = (delegate* unmanaged[Cdecl]<nint, uint, void>)Req("archive_entry_set_perm");
        entry_set_mtime = (delegate* unmanaged[Cdecl]<nint, long, nint, void>)Req("archive_entry_set_mtime");

        error_string = (delegate* unmanaged[Cdecl]<nint, nint>)Req("archive_error_string");
        version_string = (delegate* unmanaged[Cdecl]<nint>)Req("archive_version_string");
        version_details = (delegate* unmanaged[Cdecl]<nint>)Opt("archive_version_details");
        filter_bytes = (delegate* unmanaged[Cdecl]<nint, int, long>)Opt("archive_filter_bytes");
    }

    // ---------------------------------------------------------------- helpers

    private static byte[] Z(string s) => Encoding.UTF8.GetBytes(s + "\0");

    /// <summary>Reads a NUL-terminated string as UTF-8, falling back to Latin-1 when it is not valid UTF-8.</summary>
    public static string Str(nint p)
    {
        // A null native pointer gives null, not an empty string.
        if (p == 0) return null;
        int n = 0;
        byte* s = (byte*)p;
        while (s[n] != 0) n++;
        // The strict decoder throws on malformed input. Latin-1 maps every byte to a character, so
        // the fallback cannot fail: a lone 0xE9 byte is invalid UTF-8 and comes back as 'é'.
        try { return StrictUtf8.GetString(s, n); }
        catch { return Encoding.Latin1.GetString(s, n); }
    }

    /// <summary>
    /// No BOM, and invalid bytes throw instead of becoming U+FFFD, which is what lets Str notice
    /// non-UTF-8 names and switch decoders.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);
}

/// <summary>
/// Carries only a message string, with no inner exception or status code.
/// </summary>
public class ArchiveException : Exception
{
    public ArchiveException(string m) : base(m) { }
}
