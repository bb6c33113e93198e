/*
 * Provides the shared building blocks for the app's dialogs, built in code rather than markup. Dlg
 * lays out a three-column grid that grows one auto-height row per call to Row or Buttons, in call
 * order. OK runs Validate before closing. ShowAsync turns the window's Closed event into a task
 * whose boolean comes from the last Close call made with a bool. MsgDlg builds a message box with
 * an icon and a row of buttons, and records which button was clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;

namespace ArchivePro;

// Widgets Avalonia spécifiques à l'application : fenêtres modales à construction programmatique
// (Grid + contrôles).

// Police monospace pour les journaux. On ne distribue pas de police dans le paquet : la liste couvre
// les polices livrées avec Windows, macOS et les distributions Linux usuelles.
public static class Fonts
{
    /// <summary>
    /// Avalonia uses the first family in this comma-separated list that is installed, ending with
    /// the generic monospace family.
    /// </summary>
    public static readonly Avalonia.Media.FontFamily Mono =
        new("Cascadia Mono, Consolas, Menlo, SF Mono, DejaVu Sans Mono, Liberation Mono, monospace");
}

// Fenêtre de dialogue modale de base
public class Dlg : Window
{
    /// <summary>
    /// Columns are label (Auto), main control (star) and optional extra button (Auto); Row and
    /// Buttons place children by the row counter.
    /// </summary>
    protected readonly Grid Body;
    protected Button? OkBtn, CancelBtn;
    int row;
    /// <summary>
    /// Set by ShowAsync so that Close can report the chosen boolean before the window closes.
    /// </summary>
    Action<bool>? resultSink;

    public Dlg(string title)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Icon = Skin.Icon;
        MinWidth = 320;
        // MinWidth keeps short dialogs readable, since SizeToContent would otherwise shrink them
        // to their content.
        Body = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(18, 16, 18, 14) };
        Content = Body;
        Skin.Dyn(this, BackgroundProperty, "ApBg");
        // Échap ferme aussi un dialogue qui n'a pas de bouton Annuler.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && CancelBtn == null) Close(false); };
    }

    // Ligne standard : Libellé + contrôle en milieu et bouton facultatif en 3e colonne.
    protected void Row(string? label, Control c, Control? extra = null)
    {
        // Each call appends exactly one auto-height row, so rows appear in the order Row is
        // called.
        Body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        c.Margin = new Thickness(4);
        // Contrôle de largeur fixe : aligné à gauche plutôt qu'étiré
        if (label != null && !double.IsNaN(c.Width)) c.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        if (label != null)
        {
            var lbl = new TextBlock { Text = label, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(0, 4, 10, 4) };
            Grid.SetRow(lbl, row); Body.Children.Add(lbl);
            Grid.SetRow(c, row); Grid.SetColumn(c, 1); Body.Children.Add(c);
        }
        else
        {
            // Without a label, the control starts in column 0 and spans all three columns, or only
            // two when an extra control needs the last one.
            Grid.SetRow(c, row); Grid.SetColumnSpan(c, extra == null ? 3 : 2); Body.Children.Add(c);
        }
        if (extra != null)
        {
            extra.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            extra.Margin = new Thickness(4);
            Grid.SetRow(extra, row); Grid.SetColumn(extra, 2); Body.Children.Add(extra);
        }
        row++;
    }

    // Boutons OK / Annuler en bas. Annuler est omis quand cancel vaut null.
    protected void Buttons(string ok = "OK", string cancel = "")
    {
        // The default empty string means "use the translated Cancel label"; only an explicit null
        // omits the button.
        if (cancel == "") cancel = Lang.T("Annuler");
        var box = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };
        OkBtn = new Button { Content = ok, IsDefault = true, MinWidth = 90,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        OkBtn.Classes.Add("accent");
        // Close(true) resolves to Dlg.Close(object), so the OK result reaches ShowAsync through
        // resultSink.
        OkBtn.Click += (_, _) => { if (Validate()) Close(true); };
        box.Children.Add(OkBtn);
        if (cancel != null)
        {
            CancelBtn = new Button { Content = cancel, IsCancel = true, MinWidth = 90,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
            CancelBtn.Click += (_, _) => Close(false);
            box.Children.Add(CancelBtn);
        }
        Body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // The button bar takes the next free row, so Buttons must be called after all Row calls to
        // stay at the bottom.
        Grid.SetRow(box, row); Grid.SetColumnSpan(box, 3); Body.Children.Add(box); row++;
    }
    // Validation avant fermeture par OK : une classe dérivée renvoie false pour garder le dialogue ouvert.
    protected virtual bool Validate() => true;

    protected static TextBox Box(double w) => new() { Width = w };
    protected static Button Btn(string t, EventHandler<Avalonia.Interactivity.RoutedEventArgs> h)
    { var b = new Button { Content = t }; b.Click += h; return b; }
    protected static CheckBox Chk(string t, bool v = false) => new() { Content = t, IsChecked = v };
    protected static ComboBox Combo(double w, params string[] items)
    { var c = new ComboBox { Width = w, ItemsSource = items }; c.SelectedIndex = items.Length > 0 ? 0 : -1; return c; }
    protected static TextBlock Muted(string t) => Skin.Dyn(new TextBlock { Text = t, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
        TextBlock.ForegroundProperty, "ApMuted");

    public async Task<bool> ShowAsync(Window owner)
    {
        var tcs = new TaskCompletionSource<bool>();
        bool result = false;
        // result stays false unless a bool Close call changes it, so closing from the title bar
        // gives false.
        resultSink = r => result = r;
        Closed += (_, _) => tcs.TrySetResult(result);
        // Sans fenêtre parente (modes silencieux), le dialogue s'affiche seul, centré sur l'écran.
        if (owner != null) _ = ShowDialog(owner);
        else { WindowStartupLocation = WindowStartupLocation.CenterScreen; ShowInTaskbar = true; Show(); }
        // The Closed handler completes the task with whatever result was recorded last.
        return await tcs.Task;
    }

    // Résultat de close choisi par le bouton (true = OK)
    public void Close(object result)
    {
        // Only boolean results are forwarded to ShowAsync; other values reach the base Close
        // unchanged.
        if (result is bool b) resultSink?.Invoke(b);
        base.Close(result);
    }
}

// Boîte à choix (MsgBox) : pictogramme+message, boutons sur la ligne du bas
public class MsgDlg : Dlg
{
    /// <summary>
    /// Index of the clicked button, or -1 if the dialog closes without a button being clicked.
    /// </summary>
    public int Choice = -1;

    public MsgDlg(string text, string kind, params string[] buttons) : base("ArchivePro")
    {
        // Message : pictogramme selon le genre à gauche, texte sur une seule colonne
        var msg = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 14, MaxWidth = 560 };
        // Error messages use red, questions use the skin accent color, and every other kind uses
        // blue.
        var col = kind == "error" ? Avalonia.Media.Color.FromRgb(220, 38, 38)
            : kind == "question" ? Skin.Accent : Avalonia.Media.Color.FromRgb(2, 132, 199);
        var ic = kind == "error" ? "M12,7 V13 M12,16.5 V17"
            : kind == "question" ? "M9.5,9 A2.5,2.5 0 1 1 13,11.3 C12.3,11.7 12,12.3 12,13 V13.5 M12,16.5 V17"
            : "M12,11 V17 M12,7.5 V8";
        // The glyph is drawn from the path data chosen above, in the color chosen for the same
        // kind.
        var glyph = new Avalonia.Controls.Image {
            Source = Skin.Tile(ic, col, false), Width = 36, Height = 36, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
        };
        msg.Children.Add(glyph);
        var m = new Avalonia.Controls.SelectableTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 500, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        msg.Children.Add(m);
        // The message is placed with no label and no extra, so it spans all three columns.
        Row(null, msg);

        var box = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 16, 0, 0) };
        for (int k = 0; k < buttons.Length; k++)
        {
            int idx = k;
            var b = new Button { Content = buttons[k], MinWidth = 90,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                IsDefault = k == 0, IsCancel = k == buttons.Length - 1 };
            if (k == 0) b.Classes.Add("accent");
            // idx is a per-iteration copy, so each handler records its own index rather than the
            // loop's final value.
            b.Click += (_, _) => { Choice = idx; Close(true); };
            box.Children.Add(b);
        }
        // The bar is added through Row instead of Buttons, so CancelBtn stays null and no OK
        // validation applies.
        Row(null, box);
    }
}
