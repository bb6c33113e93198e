using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;

namespace ArchivePro;

/// <summary>Élément affiché dans la liste (répertoire du disque, fichier ou entrée d'archive, parent, lecteur).</summary>
public class Item {
    public string Name;
    public string Full;
    public bool Dir, Up, Drive;
    public long Size = -1, Packed = -1;
    public DateTime Time;
    public Entry? Entry;
    /// <summary>Nom affiché : l'étoile (avec espace) signale un fichier chiffré dans l'archive</summary>
    public string DisplayName => Name + ((Entry != null && Entry.Encrypted) ? " *" : "");
    public IImage? Icon { get; set; }
    /// <summary>
    /// Size stays -1 when unknown; the parent row and drive rows show no size.
    /// </summary>
    public string SizeText => Up ? "" : (Drive ? "" : Arc.Size(Size));
    public string PackedText => Up ? "" : Arc.Size(Packed);
    public string TimeText => Time > DateTime.MinValue && !Up ? Time.ToString("yyyy-MM-dd HH:mm") : "";
    public string Crc => Entry != null && Entry.HasCrc ? Entry.Crc.ToString("X8") : "";
    public string Type { get; set; } = "";
    /// <summary>
    /// The size suffix is left out for folders, drives and a negative (unknown) size.
    /// </summary>
    public string TileSub => Type + (Size >= 0 && !Dir && !Drive ? " · " + Arc.Size(Size) : "");
}

/// <summary>Emplacement courant : disque ou archive ouverte.</summary>
internal class Loc {
    public string Fs;
    public string? Arc, Inner;          // chemin archive + chemin interne
    /// <summary>
    /// Key tells a disk folder apart from a place inside an archive, so the same path on disk and
    /// in an archive never give the same key.
    /// </summary>
    public string Key => Arc != null ? "arc|" + Arc + "|" + Inner : "fs|" + Fs;
}

internal class Cmd : System.Windows.Input.ICommand {
    readonly Action a;
    public Cmd(Action a) { this.a = a; }
    /// <summary>
    /// The command can always run, so the change event is never raised and handlers are not kept.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? p) => true;
    public void Execute(object? p) => a();
}
