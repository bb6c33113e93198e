using Avalonia;
using System;
using System.IO;
using System.Linq;

namespace ArchivePro;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        Lang.Init();
        // Mode intégration menu contextuel Windows (sans lancer l'interface)
        if (args.Length == 1 && (args[0] == "--integrer" || args[0] == "--retirer-integration"))
        {
            try
            {
                Console.WriteLine(args[0] == "--integrer" ? ShellIntegration.Install() : ShellIntegration.Remove());
                return 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        App.ApplyCulture();
        // Un chemin passé en argument peut être relatif : on le rend absolu
        // s'il désigne un fichier ou un dossier existant.
        App.Args = args.Where(a => !a.StartsWith("-psn_")).Select(a => !a.StartsWith("--") && (File.Exists(a) || Directory.Exists(a)) ? SafeFull(a) : a).ToArray();
        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(App.Args);
        }
        finally
        {
            // Runs even if the UI crashes, so this process's temporary folder is removed.
            Temp.CleanupAll();
        }
        return 0;
    }

    /// <summary>
    /// Keeps the original string when the path cannot be resolved.
    /// </summary>
    private static string SafeFull(string p) { try { return Path.GetFullPath(p); } catch { return p; } }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Avalonia.MacOSPlatformOptions { ShowInDock = true })
            .LogToTrace();
}
