/*
 * Searches for files whose names match a wildcard pattern, either among the entries of the archive
 * open in the main window or by walking folders on disk, and on disk can also require that the
 * file contains a given text. The archive search runs at once on the UI thread over main.Entries.
 * The disk search runs on a background thread, and results and status text reach the UI only
 * through Dispatcher posts. The volatile stop flag is shared between the threads: the button or
 * closing the window sets it, and the worker reads it. Double-clicking a result passes its tag to
 * MainWindow.Reveal. The tag is "arc:" plus the entry path for archive entries, or the full file
 * path on disk.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ArchivePro;

/// <summary>Recherche de fichiers par nom (dans l'archive ou sur le disque), avec option de recherche texte dans le disque.</summary>
public class FindWindow : Window {
    readonly MainWindow main;
    readonly TextBox names, text;
    readonly CheckBox cs;
    readonly DataGrid grid;
    readonly TextBlock st;
    readonly Button go;
    readonly System.Collections.ObjectModel.ObservableCollection<FindRow> rows = new();
    /// <summary>
    /// Written on the UI thread and read by the worker loop, so volatile makes each check see the
    /// latest value.
    /// </summary>
    volatile bool stop;
    /// <summary>
    /// The disk scan thread from the last Start. The search button checks IsAlive to decide whether
    /// a click starts a scan or stops one.
    /// </summary>
    System.Threading.Thread? worker;

    public FindWindow(MainWindow m) {
        main = m;
        Title = Lang.T("Rechercher des fichiers");
        Width = 700; Height = 480; Icon = Skin.Icon; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Skin.Dyn(this, BackgroundProperty, "ApBg");

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(12, 12, 12, 6) };
        names = new TextBox { Text = "*", Margin = new Thickness(4) };
        text = new TextBox { Margin = new Thickness(4) };
        cs = new CheckBox { Content = Lang.T("Respecter la casse"), Margin = new Thickness(4) };
        go = new Button { Content = Lang.T("Rechercher"), IsDefault = true, Margin = new Thickness(4), MinWidth = 110,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        go.Classes.Add("accent");
        // One button starts and stops. While a scan is alive, a click only raises stop. The worker
        // then ends on its own and restores the caption itself.
        go.Click += (_, _) => { if (worker != null && worker.IsAlive) { stop = true; return; } Start(); };
        Cell(new TextBlock { Text = Lang.T("Noms de fichiers :"), VerticalAlignment = VerticalAlignment.Center }, 0, 0, top);
        Cell(names, 0, 1, top); Cell(go, 0, 2, top);
        Cell(new TextBlock { Text = Lang.T("Contenant le texte :"), VerticalAlignment = VerticalAlignment.Center }, 1, 0, top);
        Cell(text, 1, 1, top); Cell(cs, 1, 2, top);

        grid = new DataGrid { ItemsSource = rows, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, CanUserResizeColumns = true, GridLinesVisibility = DataGridGridLinesVisibility.None,
            Margin = new Thickness(12, 0, 12, 0) };
        grid.Columns.Add(new DataGridTextColumn { Header = Lang.T("Nom"), Binding = new Avalonia.Data.Binding("Name"), Width = new DataGridLength(200) });
        grid.Columns.Add(new DataGridTextColumn { Header = Lang.T("Emplacement"), Binding = new Avalonia.Data.Binding("Folder"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = Lang.T("Taille"), Binding = new Avalonia.Data.Binding("SizeText"), Width = new DataGridLength(120) });
        grid.DoubleTapped += (_, _) => { if (grid.SelectedItem is FindRow r) main.Reveal(r.Tag); };

        st = new TextBlock { Margin = new Thickness(14, 6, 14, 10), TextTrimming = TextTrimming.CharacterEllipsis };
        var dock = new DockPanel();
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(st, Dock.Bottom);
        dock.Children.Add(top); dock.Children.Add(st); dock.Children.Add(grid);
        Content = dock;

        // Closing raises stop, so a running scan ends at its next directory or file check.
        Closing += (_, _) => stop = true;
        st.Text = main.InArchive ? Lang.T("Recherche dans l'archive (noms uniquement).") : Lang.T("Recherche dans : {0}", main.FsDir.Length == 0 ? Lang.T("tous les disques") : main.FsDir);
    }

    void Start() {
        rows.Clear(); stop = false;
        // An empty name box falls back to "*". The case checkbox drives both the name pattern and
        // the text comparison below.
        var rx = Arc.Wildcards(names.Text ?? "*", cs.IsChecked == true);
        string needle = text.Text ?? "";
        var cmp = cs.IsChecked == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        if (main.InArchive) {
            foreach (var e in main.Entries) {
                // Archive paths use '/', so the name is the text after the last slash. For example
                // "docs/a/b.txt" gives "b.txt".
                string nm = e.Path.Contains('/') ? e.Path[(e.Path.LastIndexOf('/') + 1)..] : e.Path;
                if (!rx.IsMatch(nm)) continue;
                // Drops the name and its slash: "docs/a/b.txt" gives "docs/a", shown as "/docs/a".
                // A top-level entry gives "".
                string dir = e.Path.Length > nm.Length ? e.Path[..(e.Path.Length - nm.Length - 1)] : "";
                rows.Add(new FindRow { Name = nm, Folder = "/" + dir, SizeText = e.IsDir ? "" : Arc.Size(e.Size), Tag = "arc:" + e.Path });
            }
            st.Text = Lang.T("{0} résultat(s).", rows.Count) + (needle.Length > 0 ? Lang.T(" (La recherche de texte n'est possible que sur le disque.)") : "");
            return;
        }
        string root = main.FsDir;
        go.Content = Lang.T("Arrêter");
        worker = new System.Threading.Thread(() => {
            // In the computer view the scan covers the drives: up to 100 on Windows, and only the
            // first one listed elsewhere.
            var work = root.Length > 0 ? new List<string> { root } : Platform.Drives().Select(d => d.Path).Take(Platform.Win ? 100 : 1).ToList();
            var stack = new Stack<string>(work);
            int found = 0; var batch = new List<FindRow>(); var last = DateTime.MinValue;
            // Depth-first walk. Subfolders are pushed and popped from the same stack until it
            // empties or stop is raised.
            while (stack.Count > 0 && !stop) {
                string dir = stack.Pop();
                // Status is posted at most every 150 ms, so deep trees don't flood the UI thread
                // with updates.
                if ((DateTime.Now - last).TotalMilliseconds > 150) { last = DateTime.Now; Status(Lang.T("Recherche : {0}", dir)); }
                try {
                    foreach (var sub in Directory.GetDirectories(dir)) {
                        // Folders with a link target are skipped so that link cycles can't loop
                        // forever. A folder whose info can't be read is skipped as well.
                        try { if (new DirectoryInfo(sub).LinkTarget != null) continue; } catch { continue; }
                        // Only these exact paths are excluded, which means they are skipped only
                        // when met as children of "/".
                        if (!Platform.Win && (sub == "/proc" || sub == "/sys" || sub == "/dev" || sub == "/run")) continue;
                        stack.Push(sub);
                    }
                } catch { }
                string[] files;
                // If the folder's files can't be listed, it is dropped after its subfolders have
                // been queued.
                try { files = Directory.GetFiles(dir); } catch { continue; }
                foreach (var f in files) {
                    if (stop) break;
                    string nm = Path.GetFileName(f);
                    if (!rx.IsMatch(nm)) continue;
                    long size = 0;
                    try {
                        var fi = new FileInfo(f); size = fi.Length;
                        if (needle.Length > 0) {
                            // With a text to find, files over 100 MiB are skipped, because each
                            // candidate is read whole into memory.
                            if (size > 100L * 1024 * 1024) continue;
                            string content = File.ReadAllText(f, Encoding.UTF8);
                            // Tried as UTF-8 first, then read again as Latin-1 so that text in
                            // single-byte files still matches. Any read error skips the file.
                            if (content.IndexOf(needle, cmp) < 0) {
                                if (File.ReadAllText(f, Encoding.Latin1).IndexOf(needle, cmp) < 0) continue;
                            }
                        }
                    } catch { continue; }
                    found++;
                    batch.Add(new FindRow { Name = nm, Folder = dir, SizeText = Arc.Size(size), Tag = f });
                    // Results go out in batches of 50, so the grid isn't updated once per file.
                    if (batch.Count >= 50) { Flush(batch); batch = new(); }
                }
            }
            // Sends the remaining partial batch, then a final count that says whether the scan was
            // stopped or finished.
            Flush(batch);
            Status(stop ? Lang.T("Recherche arrêtée. {0} résultat(s).", found) : Lang.T("Recherche terminée. {0} résultat(s).", found));
            Avalonia.Threading.Dispatcher.UIThread.Post(() => go.Content = Lang.T("Rechercher"));
        }) { IsBackground = true };
        worker.Start();
    }
    /// <summary>
    /// An empty batch posts nothing. The array copy gives the posted callback its own snapshot,
    /// separate from the worker's list.
    /// </summary>
    void Flush(List<FindRow> b) { if (b.Count == 0) return; var arr = b.ToArray();
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { foreach (var r in arr) rows.Add(r); }); }
    void Status(string s) => Avalonia.Threading.Dispatcher.UIThread.Post(() => st.Text = s);
    static void Cell(Control c, int r, int col, Grid g) { Grid.SetRow(c, r); Grid.SetColumn(c, col); g.Children.Add(c); }
}
