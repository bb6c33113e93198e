using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ArchivePro;

/// <summary>
/// Right-click entries in the system file manager: each runs the program in one of the silent
/// modes App handles, with the selected paths as separate arguments.
/// </summary>
public static class ShellIntegration
{
    /// <summary>First line after the shebang of every script written here; Remove looks for it.</summary>
    private const string Marker = "# ArchivePro";

    /// <summary>The entries, labelled in the current language; Dirs: also offered on folders.</summary>
    private static (string Flag, string Label, bool Dirs)[] Entries => new[]
    {
        ("--add", Lang.T("Ajouter à une archive..."), true),
        ("--extract-here", Lang.T("Extraire ici"), false),
        ("--extract-folder", Lang.T("Extraire dans un dossier au nom de l'archive"), false),
    };

    public static bool IsInstalled
    {
        get
        {
            if (OperatingSystem.IsWindows()) return WinInstalled();
            if (Platform.Mac) return false;
            return LinuxWritten().Any();
        }
    }

    public static string Install()
    {
        if (OperatingSystem.IsWindows()) return Lang.T("Intégration installée :\n{0}", string.Join("\n", WinInstall()));
        if (Platform.Mac) return MacMessage();
        return Lang.T("Intégration installée :\n{0}", string.Join("\n", LinuxInstall()));
    }

    public static string Remove()
    {
        if (OperatingSystem.IsWindows()) WinRemove();
        else if (Platform.Mac) return MacMessage();
        else foreach (string f in LinuxWritten()) File.Delete(f);
        return Lang.T("Intégration retirée.");
    }

    private static string MacMessage() => Lang.T("L'intégration au Finder n'est pas disponible sur ce système.");

    // ---- Linux: Dolphin service menus and GNOME Files scripts ----

    /// <summary>Read on each call, so tests and users can redirect it.</summary>
    private static string DataHome
    {
        get
        {
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            return string.IsNullOrEmpty(data) ? Path.Combine(Platform.Home, ".local", "share") : data;
        }
    }

    private static string ServiceMenus => Path.Combine(DataHome, "kio", "servicemenus");
    private static string Scripts => Path.Combine(DataHome, "nautilus", "scripts");

    /// <summary>
    /// Two service menus, because the MIME types apply to a whole file: adding is offered on
    /// folders too, extracting on files only.
    /// </summary>
    private static string[] DesktopFiles =>
        new[] { Path.Combine(ServiceMenus, "archivepro-add.desktop"), Path.Combine(ServiceMenus, "archivepro-extract.desktop") };

    /// <summary>
    /// Everything Install wrote that is still there. Scripts are found by their marker rather
    /// than by name, since their names follow the language they were written in.
    /// </summary>
    private static List<string> LinuxWritten()
    {
        var list = DesktopFiles.Where(File.Exists).ToList();
        if (Directory.Exists(Scripts))
            foreach (string f in Directory.GetFiles(Scripts))
            {
                try { if (File.ReadLines(f).Skip(1).FirstOrDefault() == Marker) list.Add(f); }
                catch { }
            }
        return list;
    }

    [UnsupportedOSPlatform("windows")]
    private static List<string> LinuxInstall()
    {
        // Earlier entries, possibly in another language, are replaced rather than added to.
        foreach (string f in LinuxWritten()) File.Delete(f);
        Directory.CreateDirectory(ServiceMenus);
        Directory.CreateDirectory(Scripts);
        var written = new List<string>();
        void Write(string path, string text)
        {
            File.WriteAllText(path, text);
            // KDE ignores service menus in the user's folder that are not executable.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            written.Add(path);
        }

        string exe = Platform.ExePath;
        var e = Entries;
        Write(DesktopFiles[0], ServiceMenu("inode/directory;", exe, e.Where(x => x.Dirs)));
        Write(DesktopFiles[1], ServiceMenu("", exe, e.Where(x => !x.Dirs)));
        foreach (var (flag, label, _) in e)
            Write(Path.Combine(Scripts, label.Replace('/', '-')),
                "#!/bin/sh\n" + Marker + "\nexec " + ShQuote(exe) + " " + flag + " \"$@\"\n");
        return written;
    }

    private static string ServiceMenu(string extraMime, string exe, IEnumerable<(string Flag, string Label, bool Dirs)> entries)
    {
        var e = entries.ToList();
        string ids = string.Concat(e.Select(x => x.Flag.TrimStart('-') + ";"));
        string text = "[Desktop Entry]\nType=Service\nX-KDE-ServiceTypes=KonqPopupMenu/Plugin\n" +
                      "MimeType=all/allfiles;" + extraMime + "\nActions=" + ids + "\n";
        foreach (var (flag, label, _) in e)
            text += "\n[Desktop Action " + flag.TrimStart('-') + "]\nName=" + label +
                    "\nIcon=" + (flag == "--add" ? "archive-insert" : "archive-extract") +
                    "\nExec=" + DesktopQuote(exe) + " " + flag + " %F\n";
        return text;
    }

    /// <summary>Single quotes keep everything literal; a quote inside is closed, escaped, reopened.</summary>
    private static string ShQuote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Desktop entry quoting: ", `, $ and \ escaped inside double quotes, then every backslash
    /// doubled again for the string value, and % doubled so it is not a field code.
    /// </summary>
    private static string DesktopQuote(string s) =>
        ("\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`").Replace("$", "\\$") + "\"")
            .Replace("\\", "\\\\").Replace("%", "%%");

    // ---- Windows: per-user verbs under HKEY_CURRENT_USER\Software\Classes ----

    private const string Classes = @"Software\Classes\";

    /// <summary>Each verb key with the entry it runs: "*" is every file, "Directory" every folder.</summary>
    private static IEnumerable<(string Key, string Flag, string Label)> WinVerbs() =>
        Entries.SelectMany(x => (x.Dirs ? new[] { "*", "Directory" } : new[] { "*" })
            .Select(c => (c + @"\shell\ArchivePro." + x.Flag.TrimStart('-'), x.Flag, x.Label)));

    [SupportedOSPlatform("windows")]
    private static bool WinInstalled()
    {
        using var k = Registry.CurrentUser.OpenSubKey(Classes + WinVerbs().First().Key);
        return k != null;
    }

    [SupportedOSPlatform("windows")]
    private static List<string> WinInstall()
    {
        string exe = Platform.ExePath;
        var written = new List<string>();
        foreach (var (key, flag, label) in WinVerbs())
        {
            using var k = Registry.CurrentUser.CreateSubKey(Classes + key);
            k.SetValue("", label);
            k.SetValue("Icon", exe);
            using var c = k.CreateSubKey("command");
            c.SetValue("", "\"" + exe + "\" " + flag + " \"%1\"");
            written.Add(@"HKEY_CURRENT_USER\" + Classes + key);
        }
        return written;
    }

    [SupportedOSPlatform("windows")]
    private static void WinRemove()
    {
        foreach (var (key, _, _) in WinVerbs())
            Registry.CurrentUser.DeleteSubKeyTree(Classes + key, false);
    }
}
