/*
 * Collects the settings for creating or converting an archive and, once confirmed, packs them into
 * a CreateOptions. The constructor suggests a path from the input files, builds the rows and wires
 * change handlers. Sync keeps control enablement and the name's extension in step with the format
 * and SFX choices. Validate checks the inputs, then fills Options and ignores the values of
 * disabled controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using I = Avalonia.Interactivity;

namespace ArchivePro;

public class AddDialog : Dlg
{
    /// <summary>
    /// Compression level for each level-combo index: the default index 3 maps to 5, and index 0
    /// (stockage) maps to 0.
    /// </summary>
    static readonly int[] Levels = { 0, 1, 3, 5, 7, 9 };
    static readonly int[] VolSizes = { 0, 10, 100, 700, 1024, 4095, 4481, 8128 };
    /// <summary>
    /// VolNotes is read with the same index as VolSizes, so both arrays must keep the same length
    /// and order.
    /// </summary>
    static readonly string[] VolNotes = { "", "", "", " (CD)", "", " (FAT32)", " (DVD)", " (DVD DL)" };

    readonly TextBox name, pw, pw2, excl, comment, vol;
    readonly ComboBox fmt, level, volPreset, enc, sfxTarget;
    readonly CheckBox del, sfx, sep, test;

    /// <summary>
    /// Stays unset until Validate succeeds.
    /// </summary>
    public CreateOptions Options;

    public AddDialog(List<string> files, bool convert)
        : base(convert ? Lang.T("Convertir l'archive") : Lang.T("Nom et paramètres de l'archive"))
    {
        // Trailing separators are trimmed so that a folder given as C:\docs\ yields docs from
        // GetFileName instead of an empty name.
        char dirSep = Path.DirectorySeparatorChar;
        string first = files.Count > 0 ? files[0].TrimEnd(dirSep) : "archive";
        string suggested;
        // Conversion keeps the old archive's path without its extension. A single folder keeps its
        // full name, and a single file drops its extension.
        if (convert)
            suggested = Formats.StripExt(first);
        else if (files.Count == 1)
            suggested = Path.Combine(Path.GetDirectoryName(first) ?? "",
                Directory.Exists(first) ? Path.GetFileName(first) : Path.GetFileNameWithoutExtension(first));
        else
        {
            string parent = Path.GetDirectoryName(first) ?? "";
            string pName = Path.GetFileName(parent.TrimEnd(dirSep));
            suggested = Path.Combine(parent, pName.Length > 0 && !pName.EndsWith(":") ? pName : "archive");
        }

        name = Box(400);
        // Sync(false) below does not rename, so .zip stays until the format or SFX choice changes.
        name.Text = suggested + ".zip";
        Row(Lang.T("Nom de l'archive :"), name, Btn(Lang.T("Parcourir..."), async (_, _) => await Browse()));

        fmt = Combo(170, Formats.Names);
        Row(Lang.T("Format :"), fmt);

        level = Combo(170, Lang.T("Stockage (aucune)"), Lang.T("La plus rapide"), Lang.T("Rapide"), Lang.T("Normale"), Lang.T("Bonne"), Lang.T("Meilleure"));
        level.SelectedIndex = 3;
        Row(Lang.T("Méthode de compression :"), level);

        vol = Box(170);
        vol.Watermark = Lang.T("ex : 100 Mo");
        volPreset = Combo(170, VolSizes.Select((n, i) => i == 0 ? Lang.T("Pas de découpage")
            : $"{n} {Lang.MB}{VolNotes[i]}").ToArray());
        // A preset only fills the text box. Validate parses the typed text, not the preset index.
        volPreset.SelectionChanged += (_, _) =>
        {
            if (volPreset.SelectedIndex > 0)
                vol.Text = $"{VolSizes[volPreset.SelectedIndex]} {Lang.MB}";
            else vol.Text = "";
        };
        var volRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        volRow.Children.Add(vol);
        volRow.Children.Add(volPreset);
        Row(Lang.T("Découper en volumes :"), volRow, Muted(Lang.T("(Ko, Mo ou Go)")));

        pw = Box(220);
        pw.PasswordChar = '•';
        pw2 = Box(220);
        pw2.PasswordChar = '•';
        var show = Chk(Lang.T("Afficher le mot de passe"), false);
        show.IsCheckedChanged += (_, _) =>
        {
            // A PasswordChar of '\0' turns masking off.
            char c = show.IsChecked == true ? '\0' : '•';
            pw.PasswordChar = c;
            pw2.PasswordChar = c;
        };
        Row(Lang.T("Mot de passe :"), pw, show);
        Row(Lang.T("Confirmer :"), pw2);

        enc = Combo(220, "AES-256", "AES-128", Lang.T("ZipCrypto (compatible)"));
        Row(Lang.T("Chiffrement :"), enc);

        excl = Box(400);
        Row(Lang.T("Exclure les fichiers :"), excl, Muted(Lang.T("ex : *.tmp;*.log")));

        del = Chk(convert ? Lang.T("Supprimer l'archive d'origine après conversion (Corbeille)")
                          : Lang.T("Supprimer les fichiers après compression (Corbeille)"), false);
        sfx = Chk(Lang.T("Créer une archive auto-extractible (SFX)"), false);
        sfxTarget = Combo(260, Lang.T("pour Windows (.exe)"), Lang.T("pour Mac et Linux (.sh)"));
        sfxTarget.SelectedIndex = Platform.Win ? 0 : 1;
        // When Sfx reports no Windows support, the .sh target is forced and locked.
        if (!Sfx.WindowsAvailable)
        {
            sfxTarget.SelectedIndex = 1;
            sfxTarget.IsEnabled = false;
        }
        sep = Chk(Lang.T("Mettre chaque fichier dans une archive séparée"), false);
        test = Chk(Lang.T("Tester les fichiers compressés"), true);

        Row(null, del);
        var sfxRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        sfxRow.Children.Add(sfx);
        sfxRow.Children.Add(sfxTarget);
        Row(null, sfxRow);
        // In convert mode this row is never shown, so Separate stays false.
        if (!convert) Row(null, sep);
        Row(null, test);
        comment = new TextBox { AcceptsReturn = true, Width = 400, Height = 64, TextWrapping = TextWrapping.Wrap };
        Row(Lang.T("Commentaire (ZIP) :"), comment);
        Row(null, Muted(Lang.T("Le chiffrement et les commentaires sont disponibles pour le format ZIP. La création de RAR n'est pas possible (format propriétaire).")).With(t => t.MaxWidth = 580));

        Buttons(convert ? Lang.T("Convertir") : "OK");

        fmt.SelectionChanged += (_, _) => Sync(true);
        sfx.IsCheckedChanged += (_, _) =>
        {
            // Turning SFX on forces the first format, which Sync treats as ZIP.
            if (sfx.IsChecked == true) fmt.SelectedIndex = 0;
            Sync(true);
        };
        sfxTarget.SelectionChanged += (_, _) => Sync(true);
        Sync(false);
        Opened += (_, _) => name.Focus();
    }

    /// <summary>
    /// Password, encryption and comment apply only to a non-SFX ZIP, and volumes are disabled for
    /// SFX. With rename set, the extension is replaced by the format's or the SFX target's.
    /// Math.Max guards against an index of -1.
    /// </summary>
    void Sync(bool rename)
    {
        bool zip = fmt.SelectedIndex == 0;
        bool s = sfx.IsChecked == true;
        pw.IsEnabled = pw2.IsEnabled = enc.IsEnabled = zip && !s;
        comment.IsEnabled = zip && !s;
        vol.IsEnabled = volPreset.IsEnabled = !s;
        sfxTarget.IsVisible = s;
        if (rename && !string.IsNullOrEmpty(name.Text))
            name.Text = Formats.StripExt(name.Text) +
                (s ? Sfx.Ext(sfxTarget.SelectedIndex == 1) : Formats.Exts[Math.Max(0, fmt.SelectedIndex)]);
    }

    async Task Browse()
    {
        string cur = name.Text ?? "";
        string? p = await Ui.SaveFile(this, Lang.T("Nom de l'archive"), Path.GetFileName(cur), SafeDir(cur));
        if (p != null) name.Text = p;
    }

    /// <summary>
    /// Returns null instead of throwing on a malformed path, so the picker still opens.
    /// </summary>
    static string? SafeDir(string p) { try { return Path.GetDirectoryName(p); } catch { return null; } }

    /// <summary>
    /// Reads the first number and optional unit, accepting a comma or a dot as the decimal mark. k
    /// means KiB, g means GiB, o or b means bytes, and m or no unit means MiB. "100 Mo" gives
    /// 104857600 and "1,5 g" gives 1610612736. No digits, or an unparsable number such as 1.000,5,
    /// gives 0.
    /// </summary>
    static long ParseSize(string? t)
    {
        var m = Regex.Match(t ?? "", @"([\d.,]+)\s*(ko|kb|k|mo|mb|m|go|gb|g|o|b)?", RegexOptions.IgnoreCase);
        if (!m.Success) return 0;
        if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double v)) return 0;
        string u = m.Groups[2].Value.ToLowerInvariant();
        double mul = u.StartsWith("k") ? 1024 : u.StartsWith("g") ? 1073741824 : (u == "o" || u == "b") ? 1 : 1048576;
        return (long)(v * mul);
    }

    protected override bool Validate()
    {
        string p = (name.Text ?? "").Trim();
        if (p.Length == 0) { Ui.Error(this, Lang.T("Indique le nom de l'archive.")); return false; }
        // The confirmation is only compared while the password box is enabled.
        if (pw.IsEnabled && (pw.Text ?? "") != (pw2.Text ?? ""))
        { Ui.Error(this, Lang.T("Les mots de passe ne correspondent pas.")); return false; }
        // A relative name is resolved against the current directory.
        if (!Path.IsPathRooted(p)) p = Path.GetFullPath(p);
        long vb = vol.IsEnabled ? ParseSize(vol.Text) : 0;
        // 0 means no splitting. Any positive size under 64 KiB is refused, so "32 k" (32768)
        // fails.
        if (vb > 0 && vb < 65536)
        { Ui.Error(this, Lang.T("La taille de volume minimale est de 64 Ko.")); return false; }
        // The format index is cast straight to Fmt. Excludes are split on semicolons with blanks
        // dropped, so " *.tmp; ;*.log" gives *.tmp and *.log.
        Options = new CreateOptions
        {
            Path = p,
            Format = (Fmt)Math.Max(0, fmt.SelectedIndex),
            Level = Levels[Math.Max(0, level.SelectedIndex)],
            Password = pw.IsEnabled && !string.IsNullOrEmpty(pw.Text) ? pw.Text : null,
            Encryption = Math.Max(0, enc.SelectedIndex),
            VolumeBytes = vb,
            DeleteAfter = del.IsChecked == true,
            Sfx = sfx.IsChecked == true,
            SfxUnix = sfxTarget.SelectedIndex == 1,
            Separate = sep.IsChecked == true,
            Test = test.IsChecked == true,
            Comment = comment.IsEnabled ? (comment.Text ?? "") : "",
            Excludes = (excl.Text ?? "").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList()
        };
        return true;
    }
}
