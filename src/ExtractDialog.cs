/*
 * Shows the extraction options and exposes them as properties read live from the controls, so each
 * read reflects the control's current state. The caller decides whether the selection and
 * separate-folder rows appear. Validate only refuses an empty destination.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using I = Avalonia.Interactivity;

namespace ArchivePro;

public class ExtractDialog : Dlg
{
    readonly TextBox dest, pw;
    readonly ComboBox ow, paths;
    readonly CheckBox selOnly, noTimes, open, delArc, sepDirs;

    /// <summary>
    /// Trimmed, so a destination of spaces alone counts as empty in Validate.
    /// </summary>
    public string Dest => (dest.Text ?? "").Trim();
    public int Overwrite => ow.SelectedIndex;          // 0 = remplacer, 1 = ignorer, 2 = plus récent
    public bool Flatten => paths.SelectedIndex == 1;   // extraction à plat
    public bool SelectedOnly => selOnly.IsChecked == true;
    public bool NoTimes => noTimes.IsChecked == true;
    public bool OpenAfter => open.IsChecked == true;
    public bool DeleteArchive => delArc.IsChecked == true;
    public bool SeparateFolders => sepDirs.IsChecked == true;
    /// <summary>
    /// An empty string, not null, when nothing was typed.
    /// </summary>
    public string Password => pw.Text ?? "";

    public ExtractDialog(string what, string defaultDest, bool hasSelection, bool multi = false)
        : base(Lang.T("Chemin et options d'extraction"))
    {
        var head = new TextBlock
        {
            Text = Lang.T("Extraire : {0}", what),
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 600
        };
        Row(null, head);

        dest = Box(420);
        dest.Text = defaultDest;
        Row(Lang.T("Destination :"), dest, Btn(Lang.T("Parcourir..."), async (_, _) =>
        {
            // Opens the picker in the typed folder if it exists, otherwise in its parent. SafeDir
            // turns a malformed path into null instead of an exception.
            string init = Directory.Exists(dest.Text) ? dest.Text! : SafeDir(dest.Text);
            string? f = await Ui.PickFolder(this, Lang.T("Dossier de destination"), init);
            if (f != null) dest.Text = f;
        }));

        // The order of these items fixes the Overwrite values.
        ow = Combo(320, Lang.T("Remplacer les fichiers existants"),
                        Lang.T("Ignorer les fichiers existants"),
                        Lang.T("Remplacer seulement les fichiers plus anciens"));
        Row(Lang.T("Mode de remplacement :"), ow);
        paths = Combo(320, Lang.T("Extraire avec les chemins complets"),
                           Lang.T("Extraire sans les chemins (à plat)"));
        Row(Lang.T("Mode de chemin :"), paths);
        pw = Box(220);
        pw.PasswordChar = '•';
        Row(Lang.T("Mot de passe :"), pw, Muted(Lang.T("(si l'archive est protégée)")));

        // Defaults to hasSelection, so SelectedOnly reads false when this row is hidden.
        selOnly = Chk(Lang.T("Extraire seulement les fichiers sélectionnés"), hasSelection);
        // Checked by default and still read when hidden, so SeparateFolders is true whenever multi
        // is false.
        sepDirs = Chk(Lang.T("Extraire chaque archive dans un dossier séparé"), true);
        noTimes = Chk(Lang.T("Ne pas restaurer les dates de modification"), false);
        // Only the label depends on the platform. The flag is the same on every platform.
        open = Chk(
            Platform.Win ? Lang.T("Afficher les fichiers extraits dans l'Explorateur") :
            Platform.Mac ? Lang.T("Afficher les fichiers extraits dans le Finder") :
                           Lang.T("Afficher les fichiers extraits dans le gestionnaire de fichiers"), true);
        delArc = Chk(Lang.T("Supprimer l'archive après l'extraction (Corbeille)"), false);

        if (hasSelection) Row(null, selOnly);
        if (multi) Row(null, sepDirs);
        Row(null, noTimes);
        Row(null, open);
        Row(null, delArc);

        Buttons(Lang.T("Extraire"));
    }

    static string? SafeDir(string p) { try { return Path.GetDirectoryName(p); } catch { return null; } }

    protected override bool Validate()
    {
        if (Dest.Length == 0) { Ui.Error(this, Lang.T("Indique le dossier de destination.")); return false; }
        return true;
    }
}
