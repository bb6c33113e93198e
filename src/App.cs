/*
 * Sets up the Avalonia application and picks one of four launch modes from the command-line
 * arguments held in Args. Initialize names the app, overrides built-in resource strings through
 * ApplyTexts, and adds the Fluent and DataGrid styles. OnFrameworkInitializationCompleted then
 * does one of four things: runs a silent add or extract with no window, renders a set of dialogs
 * to PNG files, opens a main window for a screenshot, or opens the normal main window. In every
 * desktop mode it then hooks file activation, so an archive opened while the app runs goes to the
 * existing window. ApplyCulture only acts on Linux.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ArchivePro;

public class App : Application
{
    /// <summary>
    /// Filled with the processed command line before startup; OnFrameworkInitializationCompleted
    /// reads it to choose the launch mode.
    /// </summary>
    public static string[] Args = Array.Empty<string>();

    public override void Initialize()
    {
        Name = "ArchivePro";
        // ApplyTexts does nothing when there is no current Application, and being public static it
        // can be run again to refresh these strings.
        ApplyTexts();
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        // Adds the Fluent theme of the Avalonia DataGrid package, resolved against this assembly's
        // avares base URI.
        Styles.Add(new StyleInclude(new Uri("avares://ArchivePro/"))
        {
            Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml"),
        });
        // Skin.Init is called again once the desktop lifetime is known and, in the capture modes,
        // after Skin.ForceMode has been chosen.
        Skin.Init();
    }

    public static void ApplyTexts()
    {
        var r = Current?.Resources;
        if (r is null) return;
        // These resource keys feed the text-box cut/copy/paste flyout and the managed file
        // chooser, so each French source string goes through Lang.T.
        r["FlyoutThemeMaxWidth"]                       = 900.0;
        r["StringTextFlyoutCutText"]                    = Lang.T("Couper");
        r["StringTextFlyoutCopyText"]                   = Lang.T("Copier");
        r["StringTextFlyoutPasteText"]                  = Lang.T("Coller");
        r["StringManagedFileChooserShowHiddenFilesText"]= Lang.T("Afficher les fichiers cachés");
        r["StringManagedFileChooserCancelText"]         = Lang.T("Annuler");
        r["StringManagedFileChooserOverwritePromptFileAlreadyExistsText"] = Lang.T("Ce fichier existe déjà. Le remplacer ?");
        r["StringManagedFileChooserOverwritePromptConfirmText"]           = Lang.T("Oui");
        r["StringManagedFileChooserOverwritePromptCancelText"]            = Lang.T("Non");
    }

    public static void ApplyCulture()
    {
        // Other platforms keep the culture .NET picked; setting DefaultThreadCurrentCulture as
        // well makes threads started later use the same culture.
        if (OperatingSystem.IsLinux())
        {
            var c = Arc.LinuxCulture();
            CultureInfo.CurrentCulture = c;
            CultureInfo.DefaultThreadCurrentCulture = c;
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Skin.Init();
            Skin.WatchSystem();
            Updater.CleanupOld();
            // A mode flag only counts when at least one path follows it; a lone "--add" falls
            // through to the normal window, which ignores arguments starting with "-".
            string mode = Args.Length >= 2 ? Args[0] : null;
            if (mode == "--add" || mode == "--extract-here" || mode == "--extract-folder")
            {
                // Mode silencieux : pas de fenêtre, on fait l'opération puis on quitte
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Every argument after the flag is a file to process.
                var files = Args.Skip(1).ToList();
                // Posted to the UI thread so the dialogs can run; the finally is what ends the
                // process, since OnExplicitShutdown would otherwise keep it alive after an error
                // or early return.
                Dispatcher.UIThread.Post(async () =>
                {
                    try
                    {
                        // With no window open, errors are shown with a null owner.
                        if (!LA.Available) { await Ui.Error(null, LA.MissingMessage()); return; }
                        if (mode == "--add") await Ui.CreateArchives(null, files);
                        else
                        {
                            string last = null;
                            foreach (var f0 in files)
                            {
                                // With "--extract-folder", "backup.tar.001" goes into a "backup"
                                // subfolder: the first StripExt removes ".001" and the second
                                // removes ".tar".
                                var f = Path.GetFullPath(f0);
                                var dir = Path.GetDirectoryName(f);
                                if (mode == "--extract-folder")
                                    dir = Path.Combine(dir, Path.GetFileName(Formats.StripExt(Formats.StripExt(f))));
                                // The first failed extraction stops the loop and the remaining
                                // files are skipped; only a folder that was actually extracted to
                                // gets opened.
                                if (!await MainWindow.ExtractStandalone(null, f, dir)) break;
                                last = dir;
                            }
                            if (last is not null) Platform.OpenFolder(last);
                        }
                    }
                    finally { desktop.Shutdown(); }
                });
            }
            else if (Args.Length >= 2 && Args[0] == "--capture-dialogues")
            {
                // Argument layout: Args[1] is the output folder and Args[2] equal to "sombre"
                // selects the dark skin.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Settings.ReadOnly = true;   // ne jamais écrire sur le vrai fichier de réglages
                var outDir = Args[1];
                Skin.ForceMode = Args.Length > 2 && Args[2] == "sombre" ? "dark" : "light";
                Skin.Init();
                Dispatcher.UIThread.Post(async () =>
                {
                    // Sample paths, update info and operation context give each dialog some
                    // content; the sample files are never created.
                    var files = new System.Collections.Generic.List<string>
                        { Path.Combine(outDir, "a.txt"), Path.Combine(outDir, "b.txt") };
                    var ui = new UpdateInfo
                    {
                        Version = new Version(2, 0, 1), Date = "2026-11-03", Size = 41_000_000,
                        Notes = Lang.T("- Exemple de nouveauté\n- Autre nouveauté"),
                    };
                    var ctx = new OpCtx { Status = Lang.T("Compression de {0}...", "exemple.zip"), Progress = 0.42 };
                    ctx.Log("a Dossier/fichier.txt");
                    // Each name becomes the PNG file name in the output folder.
                    var dlgs = new (string nom, Window w)[]
                    {
                        ("ajouter",     new AddDialog(files, false)),
                        ("convertir",   new AddDialog(files, true)),
                        ("extraire",    new ExtractDialog("exemple.zip", Path.Combine(outDir, "exemple"), true, false)),
                        ("motdepasse",  new PasswordDialog("exemple.zip", true)),
                        ("message",     new MsgDlg(Lang.T("L'archive « {0} » existe déjà.", "exemple.zip"),
                                        "question", Lang.T("Ajouter les fichiers"), Lang.T("Remplacer l'archive"), Lang.T("Annuler"))),
                        ("question",    new MsgDlg(Lang.T("Pour quel système veux-tu créer l'archive auto-extractible ?\n\nWindows : un fichier .exe à double-cliquer.\nMac et Linux : un script .sh (lancer « sh fichier.sh »)."),
                                        "question", Lang.T("Windows (.exe)"), Lang.T("Mac et Linux (.sh)"), Lang.T("Annuler"))),
                        ("saisie",      new InputDialog(Lang.T("Découper en volumes"), Lang.T("Taille de chaque volume en Mo :"), "100")),
                        ("erreur",      new MsgDlg(Lang.T("La compression a échoué.\n\n{0}", "archive_write_open: ..."), "error", "OK")),
                        ("recherche",   new FindWindow(new MainWindow())),
                        ("miseajour",   new UpdateDialog(ui)),
                        ("apropos",     new AboutDialog()),
                        ("benchmark",   new BenchmarkWindow()),
                        ("texte",       new TextDialog(Lang.T("Informations sur l'archive"),
                                        Lang.T("Archive") + " : exemple.zip\n" + Lang.T("Format") + " : ZIP", false)),
                        ("progression", new ProgressWindow(Lang.T("Création de l'archive"), ctx)),
                    };
                    foreach (var (name, w) in dlgs)
                    {
                        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        w.Show();
                        // The 700 ms pause gives the window time to lay out and render before it
                        // is captured.
                        await System.Threading.Tasks.Task.Delay(700);
                        // Pixel size is the logical size times RenderScaling, with DPI raised to
                        // match: a 500×300 window at scaling 2.0 gives a 1000×600 bitmap at 192
                        // DPI.
                        using (var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(
                            new PixelSize((int)(w.Bounds.Width * w.RenderScaling), (int)(w.Bounds.Height * w.RenderScaling)),
                            new Avalonia.Vector(96d * w.RenderScaling, 96d * w.RenderScaling)))
                        {
                            bmp.Render(w);
                            bmp.Save(Path.Combine(outDir, name + ".png"));
                        }
                        // The progress window was built on ctx, so ctx.Done is set before that
                        // window is closed.
                        if (w is ProgressWindow) ctx.Done = true;
                        w.Close();
                    }
                    // Shuts down only after every dialog has been saved.
                    desktop.Shutdown();
                });
            }
            else if (Args.Length >= 2 && Args[0] == "--capture")
            {
                // Argument layout: Args[1] capture file, Args[2] skin, optional Args[3] start path
                // and Args[4] view; the default shutdown mode applies, so closing this window ends
                // the app.
                Settings.ReadOnly = true;   // ne jamais écrire sur le vrai fichier de réglages
                MainWindow.CaptureFile = Args[1];
                Skin.ForceMode = Args.Length > 2 && Args[2] == "sombre" ? "dark" : "light";
                Skin.Init();
                MainWindow.CaptureView = Args.Length > 4 ? Args[4] : null;
                var w = new MainWindow { Width = 1280, Height = 760, WindowState = WindowState.Normal };
                if (Args.Length > 3) w.StartPath = Args[3];
                desktop.MainWindow = w;
            }
            else
            {
                var w = new MainWindow();
                // The first argument is opened as a path unless it looks like an option; Program
                // has already made existing paths absolute.
                if (Args.Length > 0 && !Args[0].StartsWith("-"))
                    w.StartPath = Args[0];
                desktop.MainWindow = w;
            }
            // Double-clic sur une archive alors que l'appli tourne déjà :
            // on l'ouvre dans la fenêtre existante au lieu d'en lancer une 2ᵉ.
            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime al)
                al.Activated += async (s, e) =>
                {
                    // Only the first activated file is opened, and the window is brought forward
                    // even when that file has no local path.
                    if (e is FileActivatedEventArgs fa && fa.Files.Count > 0 &&
                        desktop.MainWindow is MainWindow mw)
                    {
                        var p = fa.Files[0].TryGetLocalPath();
                        if (p is not null) await mw.OpenPath(p);
                        mw.Activate();
                    }
                };
        }
        // Runs in every mode, after the mode-specific setup.
        base.OnFrameworkInitializationCompleted();
    }
}
