#if ARCHIVEPRO_MANAGER
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ArchivePro;

/// <summary>Fenêtre À propos : logo, version, site officiel.</summary>
public class AboutDialog : Dlg {
    public AboutDialog() : base(Lang.T("À propos d'ArchivePro")) {
        var box = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 380 };
        if (Skin.Logo != null)
            box.Children.Add(new Image { Source = Skin.Logo, Width = 96, Height = 96, HorizontalAlignment = HorizontalAlignment.Center });
        box.Children.Add(new TextBlock { Text = "ArchivePro", FontSize = 24, FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center });
        box.Children.Add(Dlg.Muted(Lang.T("Version {0} pour {1}", Updater.CurrentText, Platform.Name)).With(
            t => t.HorizontalAlignment = HorizontalAlignment.Center));
        box.Children.Add(new TextBlock {
            Text = Lang.T("Gestionnaire d'archives pour Windows, Mac et Linux.\nCréation : ZIP, 7Z, TAR, GZ, BZ2, XZ, ZST, auto-extractible\nLecture : RAR, CAB, ISO, LZH, CPIO, XAR, DEB, RPM\nMoteur : {0}",
                LA.Available ? LA.Version.Split(' ').Take(2).Aggregate((a, b) => a + " " + b) : Lang.T("libarchive introuvable")),
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 6), TextWrapping = TextWrapping.Wrap
        });
        var link = new Button {
            Content = Updater.Site.TrimEnd('/'),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        Skin.Dyn(link, Button.ForegroundProperty, "ApLink");
        link.Click += (_, _) => Platform.OpenUrl(Updater.Site);
        box.Children.Add(link);
        Row(null, box, null);
        Buttons(Lang.T("Fermer"), null);
    }
}
#endif
