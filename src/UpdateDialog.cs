#if ARCHIVEPRO_MANAGER
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ArchivePro;

/// <summary>Fenêtre signalant qu'une nouvelle version est disponible sur le site.</summary>
public class UpdateDialog : Dlg {
    public UpdateDialog(UpdateInfo info) : base(Lang.T("Mise à jour disponible")) {
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        if (Skin.Logo != null)
            head.Children.Add(new Image { Source = Skin.Logo, Width = 56, Height = 56 });
        head.Children.Add(new TextBlock {
            Text = Lang.T("ArchivePro {0} est disponible !", info.Version) + "\n\n" +
                   Lang.T("Ta version : {0}", Updater.CurrentText) + (info.Date.Length > 0 ? "\n" + Lang.T("Publiée le : {0}", info.Date) : "") +
                   (info.Size > 0 ? "\n" + Lang.T("Téléchargement : {0}", Arc.Size(info.Size)) : ""),
            FontSize = 14, VerticalAlignment = VerticalAlignment.Center
        });
        Row(null, head, null);
        Row(null, new TextBlock { Text = Lang.T("Nouveautés :"), FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 8, 0, 0) }, null);
        var box = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Width = 460, Height = 160,
            Text = info.Notes.Length > 0 ? info.Notes : Lang.T("Améliorations et corrections.") };
        Row(null, box, null);
        var auto = Chk(Lang.T("Rechercher les mises à jour automatiquement"), Settings.GetBool("AutoUpdate", true));
        auto.IsCheckedChanged += (_, _) => Settings.SetBool("AutoUpdate", auto.IsChecked == true);
        Row(null, auto, null);
        Buttons(Lang.T("Installer maintenant"), Lang.T("Plus tard"));
    }
}
#endif
