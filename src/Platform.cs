/*
 * Gathers the operating-system-dependent shell operations in one static class and picks a branch
 * at each call through Win, Mac and Linux. Opening folders, files and URLs starts a helper program
 * with arguments passed one by one, except that files on Windows go through ShellExecute. Recycle
 * sends a path to the system trash through SHFileOperation on Windows, trash or Finder on macOS,
 * and gio or a hand-built freedesktop Trash on Linux. Drives, QuickFolders and Downloads build the
 * paths and Place rows for the sidebar, and they swallow errors for single items, so one
 * unreadable volume only loses its label or free space.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ArchivePro;

/// <summary>One row of the sidebar.</summary>
public class Place { public string Label; public string Path; public bool Drive; public long Free = -1; }

/// <summary>
/// The parts of the shell that differ between systems, gathered in one place: where things live,
/// what "open this" means, what goes in the Recycle Bin.
/// </summary>
public static class Platform
{
    /// <summary>
    /// Windows-only import, reached only inside the Win branch of Recycle.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHFileOperation", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    /// <summary>
    /// Returns a string allocated with CoTaskMem that the caller must free, which Downloads does
    /// right after copying it.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);

    public static bool Win => OperatingSystem.IsWindows();
    public static bool Mac => OperatingSystem.IsMacOS();
    public static bool Linux => OperatingSystem.IsLinux();
    public static string Name => Win ? "Windows" : Mac ? "macOS" : "Linux";

    public static string ComputerLabel => Win ? Lang.T("Ce PC") : Lang.T("Ordinateur");

    /// <summary>Windows paths are case-insensitive; every other compare here is ordinal.</summary>
    public static StringComparison PathCmp => Win ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>The running executable.</summary>
    public static string ExePath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, Win ? "ArchivePro.exe" : "ArchivePro");

    /// <summary>The enclosing .app bundle when running from one, else null.</summary>
    public static string AppBundle
    {
        // Climbs three levels from the executable. For
        // /X/ArchivePro.app/Contents/MacOS/ArchivePro, dir is …/MacOS, macos is …/Contents and app
        // is /X/ArchivePro.app. A null at any step, or a last folder not ending in .app, gives
        // null.
        get
        {
            if (!Mac) return null;
            // …/ArchivePro.app/Contents/MacOS/ArchivePro
            string dir = Path.GetDirectoryName(ExePath);
            string macos = dir == null ? null : Path.GetDirectoryName(dir);
            string app = macos == null ? null : Path.GetDirectoryName(macos);
            return app != null && app.EndsWith(".app", StringComparison.OrdinalIgnoreCase) ? app : null;
        }
    }

    /// <summary>
    /// Each argument goes through ArgumentList as a separate argument with no shell quoting. With
    /// UseShellExecute off, file must be a program. The Process object is disposed at once, and the
    /// child is neither awaited nor stopped.
    /// </summary>
    private static void Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { UseShellExecute = false };
        foreach (string a in args) psi.ArgumentList.Add(a);
        Process.Start(psi)?.Dispose();
    }

    /// <summary>
    /// Launch failures are swallowed, so a missing explorer, open or xdg-open does nothing.
    /// </summary>
    public static void OpenFolder(string dir)
    {
        try
        {
            if (Win) Run("explorer.exe", dir);
            else if (Mac) Run("/usr/bin/open", dir);
            else Run("xdg-open", dir);
        }
        catch { }
    }

    /// <summary>
    /// On Windows the path is handed to ShellExecute, so its associated program opens it. Unlike
    /// OpenFolder, exceptions reach the caller.
    /// </summary>
    public static void OpenFile(string path)
    {
        if (Win) { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose(); return; }
        if (Mac) Run("/usr/bin/open", path);
        else Run("xdg-open", path);
    }

    /// <summary>Opens a URL in the system browser.</summary>
    public static void OpenUrl(string url)
    {
        // On Windows the same ShellExecute call opens a URL in the default browser. Any failure is
        // ignored.
        try
        {
            // macOS and Linux accept a URL as a file argument to open/xdg-open
            OpenFile(url);
        }
        catch { }
    }

    /// <summary>
    /// Starts another copy of this program with the given arguments and does not wait for it.
    /// </summary>
    public static void StartSelf(params string[] args) => Run(ExePath, args);

    // SHFILEOPSTRUCT operation and FILEOP_FLAGS bits
    private const uint FO_DELETE = 3;
    /// <summary>
    /// Silent, no confirmation and no error dialog, with undo kept so the item lands in the Recycle
    /// Bin and is not deleted outright.
    /// </summary>
    private const ushort FOF_ALLOWUNDO = 0x0040, FOF_NOCONFIRMATION = 0x0010, FOF_SILENT = 0x0004, FOF_NOERRORUI = 0x0400;

    /// <summary>
    /// A path that exists as neither file nor folder returns without error.
    /// </summary>
    public static void Recycle(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return;
        // Trimming the trailing separator makes GetFileName return the item's own name:
        // "/tmp/dir/" becomes "/tmp/dir".
        path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

        if (Win)
        {
            // pFrom is a list of names separated by NUL characters and ended by an empty name. The
            // two NULs added here plus the one added when the string is marshalled close that list
            // after one path.
            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                pFrom = path + "\0\0",
                fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI),
            };
            int r = SHFileOperation(ref op);
            // Both a non-zero result and a user or system abort count as failure, and the code is
            // reported in the message.
            if (r != 0 || op.fAnyOperationsAborted)
                throw new IOException(Lang.T("Impossible d'envoyer « {0} » à la Corbeille (code {1}).", Path.GetFileName(path), r));
            return;
        }

        if (Mac)
        {
            // The user's own Trash, with its "put back" metadata — what they expect to find.
            if (File.Exists("/usr/bin/trash") && Exec("/usr/bin/trash", path) == 0) return;
            // Backslashes are escaped before quotes so the added backslashes are not doubled
            // again. The path a"b becomes a\"b and cannot end the AppleScript string early.
            string script = "tell application \"Finder\" to delete POSIX file \"" +
                            path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (Exec("/usr/bin/osascript", "-e", script) == 0) return;
            throw new IOException(Lang.T("Impossible de placer « {0} » dans la Corbeille.", Path.GetFileName(path)));
        }

        // Linux: freedesktop Trash through gio, with a hand-written fallback.
        if (Exec("gio", "trash", path) == 0) return;
        // Reached only when gio is missing or fails. Its exceptions reach the caller.
        FreedesktopTrash(path);
    }

    /// <summary>
    /// Returns the child's exit code, or -1 when it cannot be started or has not exited within 30
    /// seconds.
    /// </summary>
    private static int Exec(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardError = true,
                RedirectStandardOutput = true, CreateNoWindow = true };
            foreach (string a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Both streams are drained in the background so a chatty child cannot block on a full
            // pipe, and the wait keeps its 30-second limit.
            _ = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            p.WaitForExit(30_000);
            return p.HasExited ? p.ExitCode : -1;
        }
        catch { return -1; }
    }

    // Keeps a machine with no gio from getting bare rm. Same collision rule and .trashinfo format the freedesktop spec mandates.
    private static void FreedesktopTrash(string path)
    {
        // XDG_DATA_HOME overrides the default ~/.local/share, and an empty value counts as unset.
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(data)) data = Path.Combine(Home, ".local", "share");
        string files = Path.Combine(data, "Trash", "files"), info = Path.Combine(data, "Trash", "info");
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(info);
        string name = Path.GetFileName(path), stored = name;
        // A name is taken if either the stored item or its .trashinfo exists. If report.txt is
        // taken, the loop tries report.2.txt, then report.3.txt.
        for (int n = 2; File.Exists(Path.Combine(files, stored)) || Directory.Exists(Path.Combine(files, stored)) ||
                        File.Exists(Path.Combine(info, stored + ".trashinfo")); n++)
            stored = Path.GetFileNameWithoutExtension(name) + "." + n + Path.GetExtension(name);
        // The info file is written before the move. The path is percent-encoded with its slashes
        // kept, so /home/u/my file is stored as /home/u/my%20file. The date is local time without
        // a zone.
        File.WriteAllText(Path.Combine(info, stored + ".trashinfo"),
            "[Trash Info]\nPath=" + Uri.EscapeDataString(path).Replace("%2F", "/") +
            "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\n");
        string dest = Path.Combine(files, stored);
        // A failed move (a folder on another device) takes its .trashinfo back out of Trash.
        try { if (Directory.Exists(path)) Directory.Move(path, dest); else File.Move(path, dest); }
        catch { File.Delete(Path.Combine(info, stored + ".trashinfo")); throw; }
    }

    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>The drives and mounted volumes shown in the sidebar.</summary>
    public static List<Place> Drives()
    {
        var list = new List<Place>();
        if (Win)
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                // The defaults stay when the drive is not ready: C:\ shows as "C:" with Free at
                // -1.
                var p = new Place { Path = d.Name, Label = d.Name.TrimEnd('\\'), Drive = true };
                try
                {
                    if (d.IsReady)
                    {
                        // A labelled volume reads like "Data (D:)", and an unlabelled one gets the
                        // translated local-disk name.
                        p.Label = (d.VolumeLabel.Length > 0 ? d.VolumeLabel : Lang.T("Disque local")) + " (" + d.Name.TrimEnd('\\') + ")";
                        p.Free = d.TotalFreeSpace;
                    }
                }
                catch { }
                list.Add(p);
            }
            return list;
        }

        // Outside Windows, the root file system and the home folder always head the list, before
        // any external volumes.
        var root = new Place { Path = "/", Label = Mac ? Lang.T("Disque système") : Lang.T("Système de fichiers"), Drive = true };
        try { root.Free = new DriveInfo("/").AvailableFreeSpace; } catch { }
        list.Add(root);
        list.Add(new Place { Path = Home, Label = Lang.T("Dossier personnel"), Drive = true });

        foreach (var d in DriveInfo.GetDrives())
        {
            string mount = d.Name.TrimEnd('/');
            // Only mount points under these prefixes count as removable. Everything else, such as
            // /boot or /proc, is skipped.
            bool external = Mac
                ? mount.StartsWith("/Volumes/")
                : mount.StartsWith("/media/") || mount.StartsWith("/run/media/") || mount.StartsWith("/mnt/");
            if (!external) continue;
            // Volumes that are not ready, report zero size, or throw while being queried are left
            // out.
            try { if (!d.IsReady || d.TotalSize == 0) continue; }
            catch { continue; }
            // On macOS a folder under /Volumes that is a symbolic link is not listed.
            if (Mac && Directory.Exists(mount) && new DirectoryInfo(mount).LinkTarget != null) continue;

            var p = new Place { Path = d.Name, Label = Path.GetFileName(mount), Drive = true };
            try
            {
                // The label defaults to the last segment of the mount path, and a volume label of
                // "/" is ignored.
                if (d.VolumeLabel.Length > 0 && d.VolumeLabel != "/") p.Label = d.VolumeLabel;
                p.Free = d.AvailableFreeSpace;
            }
            catch { }
            list.Add(p);
        }
        return list;
    }

    /// <summary>The user's downloads folder.</summary>
    public static string Downloads
    {
        get
        {
            // The known-folder lookup comes first. Any failure falls through to the generic
            // Home/Downloads path below.
            if (Win)
            {
                try
                {
                    var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                    if (SHGetKnownFolderPath(ref id, 0, 0, out nint p) == 0)
                    {
                        string s = Marshal.PtrToStringUni(p);
                        Marshal.FreeCoTaskMem(p);
                        if (!string.IsNullOrEmpty(s)) return s;
                    }
                }
                catch { }
            }
            // The Linux order is the user-dirs entry, then a French-named folder if it exists,
            // then Home/Downloads.
            if (Linux)
            {
                string xdg = XdgUserDir("XDG_DOWNLOAD_DIR");
                if (xdg != null) return xdg;
                string fr = Path.Combine(Home, "Téléchargements");
                if (Directory.Exists(fr)) return fr;
            }
            return Path.Combine(Home, "Downloads");
        }
    }

    /// <summary>Reads one entry of user-dirs.dirs, or null.</summary>
    private static string XdgUserDir(string key)
    {
        // Uses the first line that starts with the key. XDG_DOWNLOAD_DIR="$HOME/Downloads" gives
        // /home/u/Downloads when Home is /home/u. An empty value, a missing file or an I/O error
        // gives null.
        try
        {
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrEmpty(config)) config = Path.Combine(Home, ".config");
            string file = Path.Combine(config, "user-dirs.dirs");
            if (!File.Exists(file)) return null;
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.StartsWith(key + "="))
                {
                    string v = line.Substring(key.Length + 1).Trim().Trim('"').Replace("$HOME", Home);
                    return v.Length > 0 ? v : null;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>The usual personal folders that exist on this machine.</summary>
    public static List<Place> QuickFolders()
    {
        // Add keeps only folders that exist and skips a path already listed by exact string, so
        // two folder kinds resolving to the same path appear once. On Windows the home folder is
        // left out, and on macOS videos come from Home/Movies.
        var list = new List<Place>();

        void Add(string label, string path)
        {
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path) && !list.Any(p => p.Path == path))
                list.Add(new Place { Label = label, Path = path });
        }

        if (!Win) Add(Lang.T("Dossier personnel"), Home);
        Add(Lang.T("Bureau"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Add(Lang.T("Téléchargements"), Downloads);
        Add(Lang.T("Documents"), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        Add(Lang.T("Images"), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        Add(Lang.T("Musique"), Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        Add(Lang.T("Vidéos"), Mac ? Path.Combine(Home, "Movies") : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        return list;
    }

    public static bool IsHidden(FileSystemInfo f)
    {
        // The hidden attribute counts everywhere. A leading dot counts only off Windows, because
        // && binds tighter than ||. An exception gives false.
        try { return (f.Attributes & FileAttributes.Hidden) != 0 || !Win && f.Name.StartsWith("."); }
        catch { return false; }
    }

    /// <summary>
    /// Sequential Unicode layout in the field order SHFileOperation expects. The bool is marshalled
    /// as a four-byte BOOL by default, so fields must not be reordered or retyped.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string lpszProgressTitle;
    }
}
