/*
 * Drives the main browsing window, which lists either a disk folder (or, when FsDir is empty, the
 * drives) or one folder of an open archive, in a details grid or a tile list that always share the
 * same item list. Navigation goes through ShowFs or ShowArchiveDir, which build Item objects, then
 * through Record (history, breadcrumbs, title), Fill (icons and type text) and Render (filter,
 * sort, binding), ending in UpdateStatus. While an archive is open, arc is the file actually read,
 * arcShown is the path the user chose, inner is the '/'-terminated folder prefix and Entries is
 * the flat entry list. Commands do archive work through Ui.RunArc, and changes to an archive go
 * through ModifyArchive, which repacks and then reloads. A background loop checks for updates
 * until OnClosed cancels it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ArchivePro
{
public class MainWindow : Window
{
/// <summary>
/// True exactly while arc is set. OpenArchive sets arc only after a successful listing, and
/// CloseArchive clears it.
/// </summary>
public bool InArchive { get { return arc != null; } }

/// <summary>
/// The Command key on macOS and Control elsewhere. It is used for the menu gestures and for the
/// Select-all check in ListKey.
/// </summary>
private static KeyModifiers Mod => OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

/// <summary>
/// When set, the window runs in screenshot mode. The update loop is not started, the sidebar shows
/// one drive, the breadcrumbs show sample folders, and once opened the window renders itself to
/// this file and closes.
/// </summary>
public static string CaptureFile;
/// <summary>
/// Chooses what screenshot mode shows: "maj" for the update banner, "menus" for CaptureMenus,
/// "tri:" followed by a column index for a sort, or any other value as a view name.
/// </summary>
public static string CaptureView;

/// <summary>
/// An empty string means the computer view listing the drives. While an archive is open, it holds
/// the archive's folder.
/// </summary>
public string FsDir = "";
/// <summary>
/// Flat list of the open archive's entries with '/'-separated paths. Folders are derived from these
/// paths by ShowArchiveDir. It is reset to empty by CloseArchive.
/// </summary>
public List<Entry> Entries = new List<Entry>();

/// <summary>
/// The file the archive library reads. For a ".001" volume set, this is a joined copy in a
/// temporary folder. Otherwise it equals arcShown. CloseArchive deletes it only when the two
/// differ.
/// </summary>
private string arc;
/// <summary>
/// The path the user opened. It is used for the title, breadcrumbs, recent list, password lookup
/// and folder commands.
/// </summary>
private string arcShown;
/// <summary>
/// Set for joined volume sets. CanModify then refuses every change to the archive.
/// </summary>
private bool arcReadOnly;
/// <summary>
/// Current folder inside the archive: "" at the top, otherwise a prefix ending with '/' such as
/// "docs/img/". It is matched against entry paths by ordinal StartsWith.
/// </summary>
private string inner = "";
private bool showHidden = Settings.GetBool("ShowHidden", false);
/// <summary>
/// Index of the grid column used for sorting: 0 name, 1 size, 2 packed size, 3 type, 4 time, 5 CRC.
/// This is the order Compare switches on.
/// </summary>
private int sortCol;
private bool sortAsc = true;
/// <summary>
/// Either "details", "tiles" or "icons". It decides which list control is visible and which control
/// Selected and Focused read.
/// </summary>
private string view = "details";
/// <summary>
/// Items of the current location, unfiltered and in build order. Render derives the shown list from
/// them on each filter or sort change.
/// </summary>
private List<Item> currentItems = new List<Item>();
/// <summary>
/// Record pushes the previous location onto back and clears fwd. GoHistory moves entries between
/// the two stacks.
/// </summary>
private readonly Stack<Loc> back = new Stack<Loc>();
private readonly Stack<Loc> fwd = new Stack<Loc>();
/// <summary>
/// Null until the first location is recorded, so the first location never enters the history.
/// </summary>
private Loc here;
/// <summary>
/// The newest update found. It keeps the update button and status text in place, and SwitchLanguage
/// hands it to the rebuilt window.
/// </summary>
private UpdateInfo pendingUpdate;
/// <summary>
/// Makes FitColumns run only once, triggered by the first text cell that is attached to the visual
/// tree.
/// </summary>
private bool colsFitted;
/// <summary>
/// Set on a rebuilt window by SwitchLanguage, so that Start returns to the computer view.
/// StartInner plays the same role for a folder inside the archive.
/// </summary>
private bool StartComputer;
private string StartInner;
/// <summary>
/// Prevents two update runs at once, and keeps the automatic check from raising a banner while an
/// update is in progress.
/// </summary>
private bool updating;
/// <summary>
/// Position of the last left press on a list. It is cleared on release and once a drag starts.
/// </summary>
private Point? dragStart;
/// <summary>
/// True while DragOut is running. Drops onto the list are refused during that time, so the window's
/// own drag can't come back in.
/// </summary>
private bool dragging;
/// <summary>
/// Header texts in column order. Render appends the sort arrow to the active one.
/// </summary>
private readonly string[] ColNames = { Lang.T("Nom"), Lang.T("Taille"), Lang.T("Compressé"), Lang.T("Type"), Lang.T("Modifié"), "CRC32" };
/// <summary>
/// The widest text expected in each column, measured by FitColumns. The name column has null
/// because it is star-sized.
/// </summary>
private readonly string[] ColSamples = { null, "1023 " + Lang.MB, "1023 " + Lang.MB, Lang.T("Dossier parent"), "8888-88-88 88:88", "FFFFFFFF" };
/// <summary>
/// Cancelled in OnClosed to end the delays in AutoCheckLoop.
/// </summary>
private readonly CancellationTokenSource autoStop = new CancellationTokenSource();
private static readonly char DirSep = Path.DirectorySeparatorChar;

private readonly DataGrid     grid;
private readonly ListBox      tiles;
private readonly TextBox      addr;
private readonly TextBox      filter;
private readonly Border       crumbHost;
private readonly StackPanel   crumbs;
private readonly StackPanel   sidebar;
private readonly Button       btnBack;
private readonly Button       btnFwd;
private readonly Button       btnUp;
private readonly Button       btnUpdate;
private readonly Button       btnTheme;
private readonly TextBlock    stLeft;
private readonly TextBlock    stRight;
private readonly Border       ratio;
private readonly Border       ratioFill;
private readonly Image        updateImg;
private readonly Image        themeImg;
private readonly TextBlock    updateText;
private readonly TextBlock    themeText;
private readonly ColumnDefinition sideCol;
private readonly ColumnDefinition splitCol;
private readonly Control      sideHost;
private readonly Control      splitter;
private readonly MenuItem     miHidden;
private readonly MenuItem     miTop;
private readonly MenuItem     miSidebar;
private readonly MenuItem     miAuto;
private readonly MenuItem     miThSys;
private readonly MenuItem     miThLight;
private readonly MenuItem     miThDark;
private readonly MenuItem     miVDetails;
private readonly MenuItem     miVTiles;
private readonly MenuItem     miVIcons;
private readonly Menu         menuBar;

/// <summary>
/// Builds every control in one pass, then applies the saved settings. Locations are loaded only
/// after the window has opened, in Start.
/// </summary>
public MainWindow()
{
                Title = "ArchivePro";
                Icon = Skin.Icon;
                // Saved sizes are floored at 760×480. Without a saved value the window is
                // 1200×680.
                Width = Math.Max(760, Settings.GetInt("WinW", 1200));
                Height = Math.Max(480, Settings.GetInt("WinH", 680));
                MinWidth = 640;
                MinHeight = 420;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                if (Settings.GetBool("Max", false)) WindowState = WindowState.Maximized;
                Skin.Dyn(this, TemplatedControl.BackgroundProperty, "ApBg");

                // ---- Menus ----
                menuBar = new Menu { Padding = new Thickness(6, 2) };

                var fileMenu = Top(menuBar, Lang.T("_Fichier"));
                // Add shows the gesture and, by default, also registers it as a window key
                // binding.
                Add(fileMenu, Lang.T("Ouvrir une archive..."), Gesture(Key.O, Mod), () => _ = CmdOpen());
                Add(fileMenu, Lang.T("Nouvelle archive à partir de la sélection..."), Gesture(Key.N, Mod), () => _ = CmdAdd());
                Sep(fileMenu);
                // Passing false here only displays the gesture. Ctrl+A is handled by ListKey while
                // the list has focus, so text boxes keep their own select-all.
                Add(fileMenu, Lang.T("Sélectionner tout"), Gesture(Key.A, Mod), () => SelectAll(true), false);
                Add(fileMenu, Lang.T("Inverser la sélection"), null, () => SelectAll(false));
                Add(fileMenu, Lang.T("Sélectionner un groupe..."), Gesture(Key.G, Mod), () => _ = SelectGroup());
                Sep(fileMenu);
                Add(fileMenu, Platform.Win ? Lang.T("Ouvrir le dossier dans l'Explorateur") : Platform.Mac ? Lang.T("Ouvrir le dossier dans le Finder") : Lang.T("Ouvrir le dossier dans le gestionnaire de fichiers"), null,
                                () => Platform.OpenFolder(InArchive ? Path.GetDirectoryName(arcShown) : FsDir.Length > 0 ? FsDir : Platform.Home));
                Add(fileMenu, Lang.T("Copier le chemin"), Gesture(Key.C, Mod | KeyModifiers.Shift), () => Ui.SetClipboard(this, CurrentPathText()));
                Sep(fileMenu);
                // Cmd+Q on macOS and Alt+F4 elsewhere. No binding is registered on Windows, where
                // the gesture is only displayed.
                Add(fileMenu, Lang.T("Quitter"), OperatingSystem.IsMacOS() ? Gesture(Key.Q, KeyModifiers.Meta) : Gesture(Key.F4, KeyModifiers.Alt), Close, !OperatingSystem.IsWindows());

                var cmdMenu = Top(menuBar, Lang.T("_Commandes"));
                Add(cmdMenu, Lang.T("Ajouter des fichiers à l'archive..."), Gesture(Key.A, KeyModifiers.Alt), () => _ = CmdAdd());
                Add(cmdMenu, Lang.T("Ajouter un dossier..."), null, () => _ = CmdAddFolder());
                Add(cmdMenu, Lang.T("Extraire vers le dossier spécifié..."), Gesture(Key.E, KeyModifiers.Alt), () => _ = CmdExtract(0));
                Add(cmdMenu, Lang.T("Extraire ici"), null, () => _ = CmdExtract(1));
                Add(cmdMenu, Lang.T("Extraire dans un dossier au nom de l'archive"), Gesture(Key.W, KeyModifiers.Alt), () => _ = CmdExtract(2));
                Add(cmdMenu, Lang.T("Tester l'archive"), Gesture(Key.T, KeyModifiers.Alt), () => _ = CmdTest());
                Add(cmdMenu, Lang.T("Afficher le fichier"), Gesture(Key.V, KeyModifiers.Alt), () => _ = CmdView());
                // Delete and F2 are only displayed here. ListKey handles them when the list has
                // focus, so the keys keep their meaning inside text boxes.
                Add(cmdMenu, Lang.T("Supprimer"), Gesture(Key.Delete, KeyModifiers.None), () => _ = CmdDelete(), false);
                Add(cmdMenu, Lang.T("Renommer"), Gesture(Key.F2, KeyModifiers.None), () => _ = CmdRename(), false);
                Add(cmdMenu, Lang.T("Nouveau dossier"), Gesture(Key.N, Mod | KeyModifiers.Shift), () => _ = CmdNewFolder());
                Sep(cmdMenu);
                Add(cmdMenu, Lang.T("Commentaire de l'archive..."), Gesture(Key.M, KeyModifiers.Alt), () => _ = CmdComment());
                Add(cmdMenu, Lang.T("Informations sur l'archive"), Gesture(Key.I, KeyModifiers.Alt), () => _ = CmdInfo());
                Add(cmdMenu, Lang.T("Convertir l'archive..."), Gesture(Key.Q, KeyModifiers.Alt), () => _ = CmdConvert());
                Add(cmdMenu, Lang.T("Créer une archive auto-extractible (SFX)..."), Gesture(Key.X, KeyModifiers.Alt), () => _ = CmdSfx());
                Add(cmdMenu, Lang.T("Réparer l'archive"), Gesture(Key.R, KeyModifiers.Alt), () => _ = CmdRepair());

                var toolsMenu = Top(menuBar, Lang.T("_Outils"));
                // The search window opens without blocking this one and reports double-clicked
                // results back through Reveal.
                Add(toolsMenu, Lang.T("Rechercher des fichiers..."), Gesture(Key.F3, KeyModifiers.None), () => new FindWindow(this).Show(this));
                Add(toolsMenu, Lang.T("Benchmark (test de performance)"), null, () => new BenchmarkWindow().ShowAsync(this));
                Add(toolsMenu, Lang.T("Découper un fichier en volumes..."), null, () => _ = CmdSplitFile());
                Add(toolsMenu, Lang.T("Joindre des volumes (.001)..."), null, () => _ = CmdJoin());
                Sep(toolsMenu);
                Add(toolsMenu, Lang.T("Actualiser"), Gesture(Key.F5, KeyModifiers.None), () => _ = Reload());

                var optMenu = Top(menuBar, Lang.T("O_ptions"));
                var themeMenu = Add(optMenu, Lang.T("Thème"), null, null);
                // These items only call Skin.SetMode. Their check marks are refreshed by
                // SyncThemeUi when Skin.Changed fires.
                miThSys = Check(Add(themeMenu, Lang.T("Comme le système"), null, () => Skin.SetMode("system")));
                miThLight = Check(Add(themeMenu, Lang.T("Clair"), null, () => Skin.SetMode("light")));
                miThDark = Check(Add(themeMenu, Lang.T("Sombre"), null, () => Skin.SetMode("dark")));

                var langMenu = Add(optMenu, Lang.T("Langue"), null, null);
                Check(Add(langMenu, Lang.T("Langue du système"), null, () => SwitchLanguage("system"))).IsChecked = Lang.Choice == "system";
                Sep(langMenu);
                // The check marks are set once from Lang.Choice. Choosing a language rebuilds the
                // whole window, so they are never updated in place.
                foreach (var (code, label) in Lang.Available)
                                Check(Add(langMenu, label, null, () => SwitchLanguage(code))).IsChecked = Lang.Choice == code;

                var viewMenu = Add(optMenu, Lang.T("Affichage"), null, null);
                miVDetails = Check(Add(viewMenu, Lang.T("Détails"), Gesture(Key.D1, Mod), () => SetView("details")));
                miVTiles = Check(Add(viewMenu, Lang.T("Mosaïques"), Gesture(Key.D2, Mod), () => SetView("tiles")));
                miVIcons = Check(Add(viewMenu, Lang.T("Grandes icônes"), Gesture(Key.D3, Mod), () => SetView("icons")));

                miSidebar = Check(Add(optMenu, Lang.T("Afficher la barre latérale"), Gesture(Key.B, Mod), ToggleSidebar));
                // Saves the new value, updates the check mark and reloads, so that hidden entries
                // appear or disappear at once.
                miHidden = Check(Add(optMenu, Lang.T("Afficher les fichiers cachés"), Gesture(Key.H, Mod), () =>
                {
                                showHidden = !showHidden;
                                Settings.SetBool("ShowHidden", showHidden);
                                miHidden.IsChecked = showHidden;
                                _ = Reload();
                }));
                miTop = Check(Add(optMenu, Lang.T("Toujours au premier plan"), null, () =>
                {
                                Topmost = !Topmost;
                                miTop.IsChecked = Topmost;
                }));
                Sep(optMenu);
                miAuto = Check(Add(optMenu, Lang.T("Rechercher les mises à jour automatiquement"), null, () =>
                {
                                // The stored value defaults to true when it is missing, both when
                                // it is toggled here and when it is read back.
                                Settings.SetBool("AutoUpdate", !Settings.GetBool("AutoUpdate", true));
                                miAuto.IsChecked = Settings.GetBool("AutoUpdate", true);
                }));
                Add(optMenu, Platform.Win ? Lang.T("Intégrer au menu contextuel de l'Explorateur") : Platform.Mac ? Lang.T("Intégrer au clic droit du Finder") : Lang.T("Intégrer au clic droit du gestionnaire de fichiers"), null, () => _ = ShellIntegrationCmd(true));
                Add(optMenu, Lang.T("Retirer l'intégration au clic droit"), null, () => _ = ShellIntegrationCmd(false));

                var helpMenu = Top(menuBar, Lang.T("_Aide"));
                Add(helpMenu, Lang.T("Rechercher des mises à jour..."), null, () => _ = CmdUpdate());
                Add(helpMenu, Lang.T("Site web d'ArchivePro"), null, () => Platform.OpenUrl(Updater.Site));
                Sep(helpMenu);
                Add(helpMenu, Lang.T("À propos d'ArchivePro"), Gesture(Key.F1, KeyModifiers.None), () => new AboutDialog().ShowAsync(this));

                // ---- Barre d'outils ----
                var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
                tools.Children.Add(Tool(Skin.Glyphs.Add, Lang.T("Ajouter"), Rgb(22, 163, 74), Lang.T("Créer une archive ou ajouter des fichiers (Alt+A)"), () => _ = CmdAdd()));
                tools.Children.Add(Tool(Skin.Glyphs.Extract, Lang.T("Extraire"), Rgb(234, 138, 12), Lang.T("Extraire vers un dossier (Alt+E)"), () => _ = CmdExtract(0)));
                tools.Children.Add(Tool(Skin.Glyphs.Check, Lang.T("Tester"), Rgb(13, 148, 136), Lang.T("Vérifier l'intégrité de l'archive (Alt+T)"), () => _ = CmdTest()));
                tools.Children.Add(Tool(Skin.Glyphs.Eye, Lang.T("Afficher"), Rgb(37, 99, 235), Lang.T("Ouvrir le fichier sélectionné (Alt+V)"), () => _ = CmdView()));
                tools.Children.Add(Tool(Skin.Glyphs.Delete, Lang.T("Supprimer"), Rgb(220, 38, 38), Lang.T("Supprimer la sélection (Suppr)"), () => _ = CmdDelete()));
                tools.Children.Add(Skin.Dyn(new Border { Width = 1, Margin = new Thickness(6, 10) }, Border.BackgroundProperty, "ApLine"));
                tools.Children.Add(Tool(Skin.Glyphs.Search, Lang.T("Rechercher"), Rgb(79, 70, 229), Lang.T("Rechercher des fichiers (F3)"), () => new FindWindow(this).Show(this)));
                tools.Children.Add(Tool(Skin.Glyphs.Info, Lang.T("Infos"), Rgb(2, 132, 199), Lang.T("Informations sur l'archive (Alt+I)"), () => _ = CmdInfo()));
                tools.Children.Add(Tool(Skin.Glyphs.Wrench, Lang.T("Réparer"), Rgb(100, 116, 139), Lang.T("Réparer une archive endommagée (Alt+R)"), () => _ = CmdRepair()));
                tools.Children.Add(Tool(Skin.Glyphs.Comment, Lang.T("Commentaire"), Rgb(147, 51, 234), Lang.T("Commentaire de l'archive ZIP (Alt+M)"), () => _ = CmdComment()));
                tools.Children.Add(Tool(Skin.Glyphs.Sfx, "SFX", Rgb(71, 85, 105), Lang.T("Créer une archive auto-extractible (Alt+X)"), () => _ = CmdSfx()));
                tools.Children.Add(Tool(Skin.Glyphs.Convert, Lang.T("Convertir"), Rgb(8, 145, 178), Lang.T("Convertir vers un autre format (Alt+Q)"), () => _ = CmdConvert()));

                var rightTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
                // No click action is given. The flyout attached below opens when the button is
                // clicked.
                var btnView = Tool(Skin.Glyphs.Grid, Lang.T("Affichage"), Rgb(51, 65, 85), Lang.T("Mode d'affichage de la liste"), null);
                var viewFlyout = new MenuFlyout();
                viewFlyout.Items.Add(FlyItem(Lang.T("Détails"), () => SetView("details")));
                viewFlyout.Items.Add(FlyItem(Lang.T("Mosaïques"), () => SetView("tiles")));
                viewFlyout.Items.Add(FlyItem(Lang.T("Grandes icônes"), () => SetView("icons")));
                btnView.Flyout = viewFlyout;
                // Switches to the opposite of the current appearance, which makes the choice
                // explicit instead of following the system.
                btnTheme = Tool(Skin.Glyphs.Moon, Lang.T("Sombre"), Rgb(51, 65, 85), Lang.T("Basculer entre le thème clair et le thème sombre"), () => Skin.SetMode(Skin.Dark ? "light" : "dark"));
                btnUpdate = Tool(Skin.Glyphs.Download, Lang.T("Mise à jour"), Rgb(79, 70, 229), Lang.T("Rechercher une nouvelle version d'ArchivePro"), () => _ = CmdUpdate());
                // Tool builds its content as a StackPanel holding the image (child 0) and the
                // label (child 1). These references let SyncThemeUi and ShowUpdateAvailable change
                // the buttons in place.
                themeImg = (Image)((StackPanel)btnTheme.Content).Children[0];
                themeText = (TextBlock)((StackPanel)btnTheme.Content).Children[1];
                updateImg = (Image)((StackPanel)btnUpdate.Content).Children[0];
                updateText = (TextBlock)((StackPanel)btnUpdate.Content).Children[1];
                rightTools.Children.Add(btnUpdate);
                rightTools.Children.Add(btnTheme);
                rightTools.Children.Add(btnView);

                var toolDock = new DockPanel { Margin = new Thickness(8, 4, 8, 4) };
                DockPanel.SetDock(rightTools, Dock.Right);
                toolDock.Children.Add(rightTools);
                toolDock.Children.Add(new ScrollViewer { Content = tools, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
                var toolbar = Skin.Dyn(new Border { Child = toolDock, BorderThickness = new Thickness(0, 0, 0, 1) }, Border.BorderBrushProperty, "ApLine");

                // ---- Navigation et adresse ----
                btnBack = NavButton(Skin.Glyphs.Back, Lang.T("Précédent (Alt+Gauche)"), () => _ = GoHistory(true));
                btnFwd = NavButton(Skin.Glyphs.Forward, Lang.T("Suivant (Alt+Droite)"), () => _ = GoHistory(false));
                btnUp = NavButton(Skin.Glyphs.Up, Lang.T("Dossier parent (Retour arrière)"), () => _ = GoUp());
                var btnRefresh = NavButton(Skin.Glyphs.Refresh, Lang.T("Actualiser (F5)"), () => _ = Reload());

                crumbs = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0) };
                addr = new TextBox { IsVisible = false, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, Background = Brushes.Transparent, Padding = new Thickness(8, 4) };
                addr.KeyDown += (s, e) =>
                {
                                if (e.Key == Key.Enter)
                                {
                                                e.Handled = true;
                                                // The typed text is read before EndEdit hides the
                                                // box and rebuilds the breadcrumbs. Navigation then
                                                // starts from that text.
                                                string typed = (addr.Text ?? "").Trim();
                                                EndEdit();
                                                _ = GoAddress(typed);
                                                return;
                                }
                                if (e.Key == Key.Escape)
                                {
                                                e.Handled = true;
                                                EndEdit();
                                                FocusList();
                                }
                };
                // Clicking anywhere else also leaves edit mode and restores the breadcrumbs. A
                // second EndEdit after Enter does nothing.
                addr.LostFocus += (s, e) => EndEdit();

                var crumbGrid = new Grid();
                crumbGrid.Children.Add(crumbs);
                crumbGrid.Children.Add(addr);
                crumbHost = new Border { Child = crumbGrid, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Margin = new Thickness(6, 0), Height = 34, ClipToBounds = true, Cursor = new Cursor(StandardCursorType.Ibeam) };
                Skin.Dyn(Skin.Dyn(crumbHost, Border.BackgroundProperty, "ApSurface"), Border.BorderBrushProperty, "ApLine");
                // BuildCrumbs collapses segments to fit the available width, so it runs again
                // whenever the width changes.
                crumbHost.SizeChanged += (s, e) => { if (e.WidthChanged) BuildCrumbs(); };
                crumbHost.PointerReleased += (s, e) =>
                {
                                // Only a click on empty space starts editing. A click on a
                                // breadcrumb button has the button as its source and navigates
                                // instead.
                                if (e.Source == crumbHost || e.Source == crumbGrid || e.Source == crumbs) EditAddress();
                };

                filter = new TextBox
                {
                                Watermark = Lang.T("Filtrer cette liste   ({0}F)", OperatingSystem.IsMacOS() ? "⌘" : "Ctrl+"),
                                Width = 240, VerticalContentAlignment = VerticalAlignment.Center, Height = 34
                };
                // Each change re-filters currentItems without reading the location again.
                filter.TextChanged += (s, e) => Render(null);
                filter.KeyDown += (s, e) =>
                {
                                // Clearing the text fires TextChanged, so the full list comes back
                                // through Render.
                                if (e.Key == Key.Escape) { filter.Text = ""; FocusList(); e.Handled = true; return; }
                                if (e.Key == Key.Down) { FocusList(); e.Handled = true; }
                };

                // Four buttons take their natural width, the breadcrumb box takes the remaining
                // space, and the filter sits last.
                var navBar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,*,Auto"), Margin = new Thickness(8, 6) };
                Control[] cells = { btnBack, btnFwd, btnUp, btnRefresh, crumbHost, filter };
                for (int i = 0; i < cells.Length; i++)
                {
                                Grid.SetColumn(cells[i], i);
                                navBar.Children.Add(cells[i]);
                }

                // ---- Barre latérale ----
                sidebar = new StackPanel { Margin = new Thickness(6, 8, 4, 8) };
                sideHost = Skin.Dyn(new ScrollViewer { Content = sidebar, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }, TemplatedControl.BackgroundProperty, "ApSidebar");

                // ---- Liste : détails ----
                grid = new DataGrid
                {
                                IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Extended,
                                CanUserSortColumns = true, CanUserResizeColumns = true, CanUserReorderColumns = false,
                                GridLinesVisibility = DataGridGridLinesVisibility.None, HeadersVisibility = DataGridHeadersVisibility.Column,
                                RowHeight = 28, BorderThickness = new Thickness(0)
                };
                Skin.Dyn(grid, TemplatedControl.BackgroundProperty, "ApSurface");
                // Transparent focus brushes hide the outline that would otherwise mark the focused
                // cell.
                grid.Resources["DataGridCellFocusVisualPrimaryBrush"] = Brushes.Transparent;
                grid.Resources["DataGridCellFocusVisualSecondaryBrush"] = Brushes.Transparent;
                grid.Columns.Add(new DataGridTemplateColumn
                {
                                Header = ColNames[0],
                                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                                MinWidth = 200,
                                CellTemplate = NameTemplate(),
                                SortMemberPath = "Name",
                                CanUserSort = true
                });
                grid.Columns.Add(TextCol(ColNames[1], "SizeText", 95, true));
                grid.Columns.Add(TextCol(ColNames[2], "PackedText", 110, true));
                grid.Columns.Add(TextCol(ColNames[3], "Type", 170, false));
                grid.Columns.Add(TextCol(ColNames[4], "TimeText", 135, false));
                grid.Columns.Add(TextCol(ColNames[5], "Crc", 100, false));
                // Sorting is done by the window, not the grid. Clicking the active column reverses
                // the order, another column starts ascending, and Render sorts with Compare. The
                // column index matches the cases in Compare.
                grid.Sorting += (s, e) =>
                {
                                e.Handled = true;
                                int col = grid.Columns.IndexOf(e.Column);
                                if (sortCol == col) sortAsc = !sortAsc;
                                else { sortCol = col; sortAsc = true; }
                                Render(null);
                };
                grid.SelectionChanged += (s, e) => UpdateStatus();
                grid.DoubleTapped += (s, e) =>
                {
                                // Only a double-tap on a row opens the selection. A double-tap on
                                // a header or on empty space is ignored.
                                if ((e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true) == null) return;
                                if (grid.SelectedItem is Item it) _ = Activate(it);
                };
                // Added as a tunnel handler so that Enter, Back and Delete reach ListKey before
                // the list control handles them itself.
                grid.AddHandler(InputElement.KeyDownEvent, ListKey, RoutingStrategies.Tunnel);

                // ---- Liste : mosaïques / icônes ----
                tiles = new ListBox { SelectionMode = SelectionMode.Multiple, IsVisible = false, BorderThickness = new Thickness(0) };
                Skin.Dyn(tiles, TemplatedControl.BackgroundProperty, "ApSurface");
                // A horizontal WrapPanel with the horizontal scrollbar disabled makes tiles flow
                // into rows as wide as the list.
                tiles.ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel { Orientation = Orientation.Horizontal });
                ScrollViewer.SetHorizontalScrollBarVisibility(tiles, ScrollBarVisibility.Disabled);
                tiles.SelectionChanged += (s, e) => UpdateStatus();
                tiles.DoubleTapped += (s, e) =>
                {
                                if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true) == null) return;
                                if (tiles.SelectedItem is Item it) _ = Activate(it);
                };
                tiles.AddHandler(InputElement.KeyDownEvent, ListKey, RoutingStrategies.Tunnel);

                // Each list gets its own menu instance, built from the same items.
                tiles.ContextMenu = BuildContextMenu();
                grid.ContextMenu = BuildContextMenu();

                var listHost = new Panel();
                listHost.Children.Add(grid);
                listHost.Children.Add(tiles);

                // Glisser-déposer vers la liste
                DragDrop.SetAllowDrop(listHost, true);
                listHost.AddHandler(DragDrop.DragOverEvent, (s, e) =>
                {
                                // Files from outside are accepted as a copy. During the window's
                                // own drag-out, drops are refused.
                                e.DragEffects = e.Data.Contains(DataFormats.Files) && !dragging ? DragDropEffects.Copy : DragDropEffects.None;
                }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                listHost.AddHandler(DragDrop.DropEvent, (s, e) =>
                {
                                if (dragging) return;
                                // Items without a local path are dropped from the list. Nothing
                                // happens if none remain.
                                var dropped = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => p != null).ToList();
                                if (dropped != null && dropped.Count > 0) _ = DropFiles(dropped);
                }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

                // Glisser-déposer depuis la liste
                foreach (var list in new Control[] { grid, tiles })
                {
                                // Tunnel routing with handled events included lets these handlers
                                // see presses and moves even when the list has already handled
                                // them.
                                list.AddHandler(InputElement.PointerPressedEvent, (s, e) =>
                                {
                                                if (e.GetCurrentPoint(list).Properties.IsLeftButtonPressed) { dragStart = e.GetPosition(list); return; }
                                                dragStart = null;
                                }, RoutingStrategies.Tunnel, true);
                                list.AddHandler(InputElement.PointerMovedEvent, (s, e) =>
                                {
                                                if (dragStart == null || dragging || !e.GetCurrentPoint(list).Properties.IsLeftButtonPressed) return;
                                                var delta = e.GetPosition(list) - dragStart.Value;
                                                // A drag starts only after 12 pixels of combined
                                                // movement. For example, 5 right and 8 down (13)
                                                // starts it, while 5 and 6 (11) does not.
                                                if (Math.Abs(delta.X) + Math.Abs(delta.Y) < 12) return;
                                                // Dragging over a column header is a resize or a
                                                // click, not a file drag.
                                                if ((e.Source as Visual)?.FindAncestorOfType<DataGridColumnHeader>(true) != null) return;
                                                // Cleared before starting, so further moves during
                                                // the same press can't start a second drag.
                                                dragStart = null;
                                                _ = DragOut(e);
                                }, RoutingStrategies.Tunnel, true);
                                list.AddHandler(InputElement.PointerReleasedEvent, (s, e) => { dragStart = null; }, RoutingStrategies.Tunnel, true);
                }

                var body = new Grid();
                // The saved width has a floor of 140. MinWidth 0 lets ApplySidebar collapse the
                // column to nothing.
                sideCol = new ColumnDefinition(new GridLength(Math.Max(140, Settings.GetInt("Sidebar.W", 210)))) { MinWidth = 0 };
                splitCol = new ColumnDefinition(new GridLength(4));
                body.ColumnDefinitions.Add(sideCol);
                body.ColumnDefinitions.Add(splitCol);
                body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                splitter = Skin.Dyn(new GridSplitter { ResizeDirection = GridResizeDirection.Columns }, TemplatedControl.BackgroundProperty, "ApLine");
                Grid.SetColumn(splitter, 1);
                Grid.SetColumn(listHost, 2);
                body.Children.Add(sideHost);
                body.Children.Add(splitter);
                body.Children.Add(listHost);

                // ---- Barre d'état ----
                stLeft = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                stRight = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                // UpdateStatus sets this width inside the 90-pixel ratio bar to show the
                // compression gain.
                ratioFill = Skin.Dyn(new Border { CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 }, Border.BackgroundProperty, "ApAccentGrad");
                ratio = Skin.Dyn(new Border { Width = 90, Height = 8, CornerRadius = new CornerRadius(4), Child = ratioFill, IsVisible = false, VerticalAlignment = VerticalAlignment.Center }, Border.BackgroundProperty, "ApLine");
                var statusDock = new DockPanel { Margin = new Thickness(12, 5) };
                var statusRight = new StackPanel { Orientation = Orientation.Horizontal };
                statusRight.Children.Add(stRight);
                statusRight.Children.Add(ratio);
                DockPanel.SetDock(statusRight, Dock.Right);
                statusDock.Children.Add(statusRight);
                statusDock.Children.Add(stLeft);
                var statusBar = Skin.Dyn(new Border { Child = statusDock, BorderThickness = new Thickness(0, 1, 0, 0) }, Border.BorderBrushProperty, "ApLine");

                var root = new DockPanel();
                DockPanel.SetDock(menuBar, Dock.Top);
                DockPanel.SetDock(toolbar, Dock.Top);
                DockPanel.SetDock(navBar, Dock.Top);
                DockPanel.SetDock(statusBar, Dock.Bottom);
                root.Children.Add(menuBar);
                root.Children.Add(toolbar);
                root.Children.Add(navBar);
                root.Children.Add(statusBar);
                root.Children.Add(body);
                Content = root;

                Shortcut(Gesture(Key.Left, KeyModifiers.Alt), () => _ = GoHistory(true));
                Shortcut(Gesture(Key.Right, KeyModifiers.Alt), () => _ = GoHistory(false));
                Shortcut(Gesture(Key.Up, KeyModifiers.Alt), () => _ = GoUp());
                Shortcut(Gesture(Key.L, Mod), EditAddress);
                Shortcut(Gesture(Key.F4, KeyModifiers.None), EditAddress);
                Shortcut(Gesture(Key.F, Mod), () => { filter.Focus(); filter.SelectAll(); });

                // The sidebar is applied before SetView. SetView renders only when items exist,
                // and none exist yet at this point.
                ApplySidebar(Settings.GetBool("Sidebar", true));
                miHidden.IsChecked = showHidden;
                miAuto.IsChecked = Settings.GetBool("AutoUpdate", true);
                SetView(Settings.Get("View", "details"));
                // Removed again in OnClosed.
                Skin.Changed += OnThemeChanged;
                SyncThemeUi();

                // Start loads the first location. In normal mode the update loop follows. In
                // screenshot mode the window waits for layout, saves the image and closes.
                Opened += async (s, e) =>
                {
                                await Start();
                                if (CaptureFile == null) _ = AutoCheckLoop();
                                if (CaptureFile != null)
                                {
                                                if (CaptureView == "maj")
                                                {
                                                                // Shows the update banner with this version, so the
                                                                // screenshot includes it.
                                                                ShowUpdateAvailable(new UpdateInfo { Version = new Version(9, 9, 9) });
                                                                await Task.Delay(1500);
                                                                Capture(CaptureFile);
                                                                Close();
                                                                return;
                                                }
                                                if (CaptureView == "menus")
                                                {
                                                                await CaptureMenus(CaptureFile);
                                                                Close();
                                                                return;
                                                }
                                                if (CaptureView != null && CaptureView.StartsWith("tri:"))
                                                {
                                                                // The number after the prefix picks the sort column.
                                                                // For example, "tri:4" sorts by modification time.
                                                                sortCol = int.Parse(CaptureView.Substring(4));
                                                                Render(null);
                                                }
                                                else if (CaptureView != null) SetView(CaptureView);
                                                await Task.Delay(1500);
                                                Capture(CaptureFile);
                                                Close();
                                }
                };
}

/// <summary>
/// Saves PNG images next to the given file. The grid's context menu goes to "-contexte", the info
/// dialog to "-infos" when an archive is open, each top menu to "-N" and each submenu to "-N-M".
/// The delays give each popup time to open and draw.
/// </summary>
private async Task CaptureMenus(string file)
{
                // The target path without its extension. Each image appends its own suffix to it.
                var name = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));

                // Capture de la fenêtre surgissante qui porte le sous-menu
                void Shot(MenuItem m, string suffix)
                {
                                // A submenu's popup is found as the top level of its first child
                                // item. If that top level is the main window, the popup isn't
                                // open, and nothing is saved.
                                var first = m.Items.OfType<MenuItem>().FirstOrDefault();
                                var popup = first == null ? null : TopLevel.GetTopLevel(first);
                                if (popup == null || popup == this) return;
                                var scaling = popup.RenderScaling;
                                // The bitmap is sized in physical pixels at 96 dpi times the
                                // scaling. For example, a 200×100 popup at 1.5 gives 300×150
                                // pixels at 144 dpi.
                                using var bmp = new RenderTargetBitmap(new PixelSize((int)(popup.Bounds.Width * scaling), (int)(popup.Bounds.Height * scaling)), new Vector(96 * scaling, 96 * scaling));
                                bmp.Render(popup);
                                bmp.Save(name + suffix + ".png");
                }

                // Contextuel du tableau
                grid.ContextMenu.Open(grid);
                await Task.Delay(1000);
                var ctxTop = TopLevel.GetTopLevel(grid.ContextMenu.Items.OfType<MenuItem>().First());
                if (ctxTop != null && ctxTop != this)
                {
                                var scaling = ctxTop.RenderScaling;
                                using var bmp = new RenderTargetBitmap(new PixelSize((int)(ctxTop.Bounds.Width * scaling), (int)(ctxTop.Bounds.Height * scaling)), new Vector(96 * scaling, 96 * scaling));
                                bmp.Render(ctxTop);
                                bmp.Save(name + "-contexte.png");
                }

                grid.ContextMenu.Close();

                // boîte Informations si on est dans une archive
                if (InArchive)
                {
                                var t = new TextDialog(Lang.T("Informations sur l'archive"), InfoText(arcShown, arc, Entries), false) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                                t.Show();
                                await Task.Delay(700);

                                var scaling = t.RenderScaling;
                                using (var bmp = new RenderTargetBitmap(new PixelSize((int)(t.Bounds.Width * scaling), (int)(t.Bounds.Height * scaling)), new Vector(96 * scaling, 96 * scaling)))
                                {
                                                bmp.Render(t);
                                                bmp.Save(name + "-infos.png");
                                }
                                t.Close();
                }

                // les menus : un par un, sans rien toucher d'autre à l'écran
                int index = 0;
                foreach (var topItem in menuBar.Items.OfType<MenuItem>())
                {
                                topItem.IsSubMenuOpen = true;
                                await Task.Delay(1000);
                                Shot(topItem, "-" + index);

                                int subIndex = 0;
                                // Only submenus that have items of their own are opened and
                                // captured.
                                foreach (var sub in topItem.Items.OfType<MenuItem>().Where(x => x.Items.Count > 0))
                                {
                                                sub.IsSubMenuOpen = true;
                                                await Task.Delay(1000);
                                                Shot(sub, "-" + index + "-" + subIndex++);
                                                sub.IsSubMenuOpen = false;
                                }
                                topItem.IsSubMenuOpen = false;

                                index++;
                                await Task.Delay(100);
                }
}

/// <summary>
/// Renders the whole window at its current render scaling and saves it to the file.
/// </summary>
private void Capture(string file)
{
                var scaling = RenderScaling;
                using var bmp = new RenderTargetBitmap(new PixelSize((int)(Bounds.Width * scaling), (int)(Bounds.Height * scaling)), new Vector(96 * scaling, 96 * scaling));
                bmp.Render(this);
                bmp.Save(file);
}

private static KeyGesture Gesture(Key k, KeyModifiers m = KeyModifiers.None) => new KeyGesture(k, m);

private void Shortcut(KeyGesture g, Action a)
{
                // Cmd always reports that it can execute, so the binding runs whenever the gesture
                // is pressed.
                KeyBindings.Add(new KeyBinding { Gesture = g, Command = new Cmd(a) });
}

private static MenuItem Top(Menu m, string t)
{
                var item = new MenuItem { Header = t };
                m.Items.Add(item);
                return item;
}

private static void Sep(MenuItem m) => m.Items.Add(new Separator());

private static MenuItem Check(MenuItem m)
{
                m.ToggleType = MenuItemToggleType.CheckBox;
                return m;
}

/// <summary>
/// The gesture text is always shown. A window binding is added only when hotkey is true and there
/// is an action. A null action makes a plain container for a submenu.
/// </summary>
private MenuItem Add(MenuItem parent, string header, KeyGesture g, Action a, bool hotkey = true)
{
                var item = new MenuItem { Header = header };
                if (g != null)
                {
                                item.InputGesture = g;
                                if (hotkey && a != null) Shortcut(g, a);
                }
                if (a != null) item.Click += (s, e) => a();
                parent.Items.Add(item);
                return item;
}

private static MenuItem FlyItem(string t, Action a)
{
                var item = new MenuItem { Header = t };
                item.Click += (s, e) => a();
                return item;
}

private ContextMenu BuildContextMenu()
{
                var menu = new ContextMenu();
                menu.Items.Add(FlyItem(Lang.T("Ouvrir / Afficher"), () => _ = CmdView()));
                menu.Items.Add(FlyItem(Lang.T("Extraire vers..."), () => _ = CmdExtract(0)));
                menu.Items.Add(FlyItem(Lang.T("Extraire ici"), () => _ = CmdExtract(1)));
                menu.Items.Add(FlyItem(Lang.T("Extraire dans un dossier au nom de l'archive"), () => _ = CmdExtract(2)));
                menu.Items.Add(FlyItem(Lang.T("Ajouter à une archive..."), () => _ = CmdAdd()));
                menu.Items.Add(FlyItem(Lang.T("Tester"), () => _ = CmdTest()));
                menu.Items.Add(new Separator());
                menu.Items.Add(FlyItem(Lang.T("Renommer"), () => _ = CmdRename()));
                menu.Items.Add(FlyItem(Lang.T("Supprimer"), () => _ = CmdDelete()));
                menu.Items.Add(FlyItem(Lang.T("Nouveau dossier"), () => _ = CmdNewFolder()));
                menu.Items.Add(new Separator());
                menu.Items.Add(FlyItem(Lang.T("Copier le chemin"), () => Ui.SetClipboard(this, SelectedPathText())));
                menu.Items.Add(FlyItem(Lang.T("Informations"), () => _ = CmdInfo()));
                return menu;
}

/// <summary>
/// A toolbar button showing a tinted icon tile above a label. A null action leaves the button
/// without a click handler, as for the view button with its flyout.
/// </summary>
private static Button Tool(string glyph, string label, Color col, string tip, Action a)
{
                var b = new Button
                {
                                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 4),
                                MinWidth = 64, HorizontalContentAlignment = HorizontalAlignment.Center,
                                Content = new StackPanel
                                {
                                                Spacing = 3,
                                                Children =
                                                {
                                                                new Image { Source = Skin.Tile(glyph, col, false), Width = 34, Height = 34, HorizontalAlignment = HorizontalAlignment.Center },
                                                                new TextBlock { Text = label, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center }
                                                }
                                }
                };
                ToolTip.SetTip(b, tip);
                if (a != null) b.Click += (s, e) => a();
                return b;
}

/// <summary>
/// The disabled background is made transparent, so the disabled state shows only as 35% opacity on
/// the glyph.
/// </summary>
private static Button NavButton(string glyph, string tip, Action a)
{
                var b = new Button
                {
                                Content = Skin.Glyph(glyph, 16, "ApText"),
                                Width = 36, Height = 34, Padding = new Thickness(0), Margin = new Thickness(0, 0, 2, 0),
                                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
                };
                ToolTip.SetTip(b, tip);
                b.Resources["ButtonBackgroundDisabled"] = Brushes.Transparent;
                b.PropertyChanged += (s, e) =>
                {
                                if (e.Property == InputElement.IsEnabledProperty) ((Control)b.Content).Opacity = b.IsEnabled ? 1 : 0.35;
                };
                b.Click += (s, e) => a();
                return b;
}

/// <summary>
/// The name cell shows the bound icon and DisplayName, which adds " *" for encrypted entries.
/// </summary>
private static IDataTemplate NameTemplate()
{
                return new FuncDataTemplate<Item>((it, ns) =>
                {
                                var icon = new Image { Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center };
                                icon.Bind(Image.SourceProperty, new Binding("Icon"));
                                var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                                text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                                var cell = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8, Margin = new Thickness(8, 0, 4, 0) };
                                cell.Children.Add(icon);
                                cell.Children.Add(text);
                                Grid.SetColumn(text, 1);
                                return cell;
                }, false);
}

// Élargit les colonnes pour que les valeurs type et l'en-tête trié tiennent entiers
private void FitColumns(TextBlock cell)
{
                // Measures a string in the given font, rounded up to a whole unit.
                double Text(string s, FontFamily family, FontStyle style, FontWeight weight, double size) =>
                                Math.Ceiling(new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(family, style, weight, FontStretch.Normal), size, null).Width);

                try
                {
                                // The first visible header with a non-zero width supplies the
                                // header font and padding. Without one, only the cell samples
                                // count.
                                var header = grid.GetVisualDescendants().OfType<DataGridColumnHeader>().FirstOrDefault(h => h.IsVisible && h.Bounds.Width > 0);
                                // Starts at 1 because the name column stretches and is handled
                                // after the loop.
                                for (int i = 1; i < grid.Columns.Count; i++)
                                {
                                                double w = 0;
                                                if (ColSamples[i] != null)
                                                                w = Text(ColSamples[i], cell.FontFamily, cell.FontStyle, cell.FontWeight, cell.FontSize) + cell.Margin.Left + cell.Margin.Right + 2;
                                                if (header != null)
                                                                w = Math.Max(w, Text(ColNames[i] + "  ▲", header.FontFamily, header.FontStyle, header.FontWeight, header.FontSize) + header.Padding.Left + header.Padding.Right + 34);
                                                // Columns are only ever widened. For example, a size
                                                // column set to 95 keeps 95 if its sample measures
                                                // 80.
                                                if (w > grid.Columns[i].Width.Value) grid.Columns[i].Width = new DataGridLength(w);
                                }
                                // The name column is set to its fixed minimum, then star sizing is
                                // posted back, so it takes whatever space the widened columns
                                // leave.
                                grid.Columns[0].Width = new DataGridLength(grid.Columns[0].MinWidth);
                                Dispatcher.UIThread.Post(() => grid.Columns[0].Width = new DataGridLength(1, DataGridLengthUnitType.Star));
                }
                catch { }
}

/// <summary>
/// A right- or left-aligned text cell bound to prop. SortMemberPath is set, but the actual ordering
/// comes from the Sorting handler and Compare.
/// </summary>
private DataGridColumn TextCol(string header, string prop, double w, bool rightAlign)
{
                return new DataGridTemplateColumn
                {
                                Header = header,
                                Width = new DataGridLength(w),
                                SortMemberPath = prop,
                                CanUserSort = true,
                                CellTemplate = new FuncDataTemplate<Item>((it, ns) =>
                                {
                                                var tb = new TextBlock
                                                {
                                                                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0),
                                                                TextTrimming = TextTrimming.CharacterEllipsis,
                                                                HorizontalAlignment = rightAlign ? HorizontalAlignment.Right : HorizontalAlignment.Left
                                                };
                                                tb.Bind(TextBlock.TextProperty, new Binding(prop));
                                                // Every column except Size uses the muted colour.
                                                if (prop != "SizeText") Skin.Dyn(tb, TextBlock.ForegroundProperty, "ApMuted");
                                                // The first text cell attached triggers the single
                                                // FitColumns run. It is posted, so it runs after the
                                                // current event and can read the cell's font
                                                // settings.
                                                tb.AttachedToVisualTree += (s, e) =>
                                                {
                                                                if (colsFitted) return;
                                                                colsFitted = true;
                                                                Dispatcher.UIThread.Post(() => FitColumns(tb));
                                                };
                                                return tb;
                                }, false)
                };
}

/// <summary>
/// With large set, builds a 104-unit column with a 48-unit icon over a wrapped name. Otherwise
/// builds a 270×50 row with a 40-unit icon, the name and TileSub.
/// </summary>
private IDataTemplate TileTemplate(bool large)
{
                return new FuncDataTemplate<Item>((it, ns) =>
                {
                                var icon = new Image();
                                icon.Bind(Image.SourceProperty, new Binding("Icon"));
                                var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                                name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

                                if (large)
                                {
                                                icon.Width = icon.Height = 48;
                                                icon.HorizontalAlignment = HorizontalAlignment.Center;
                                                name.TextAlignment = TextAlignment.Center;
                                                name.TextWrapping = TextWrapping.Wrap;
                                                name.MaxHeight = 40;
                                                name.HorizontalAlignment = HorizontalAlignment.Center;
                                                return new StackPanel { Width = 104, Spacing = 4, Margin = new Thickness(2, 6), Children = { icon, name } };
                                }

                                icon.Width = icon.Height = 40;
                                var sub = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
                                sub.Bind(TextBlock.TextProperty, new Binding("TileSub"));
                                Skin.Dyn(sub, TextBlock.ForegroundProperty, "ApMuted");
                                var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2, Children = { name, sub } };
                                var row = new Grid { Width = 270, Height = 50, ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                                Grid.SetColumn(texts, 1);
                                texts.Margin = new Thickness(10, 0, 0, 0);
                                row.Children.Add(icon);
                                row.Children.Add(texts);
                                return row;
                }, false);
}

/// <summary>
/// Redoes the parts that are built from theme values, not bound to them: the toolbar theme button,
/// the sidebar rows, the breadcrumbs and the status text.
/// </summary>
private void OnThemeChanged()
{
                SyncThemeUi();
                BuildSidebar();
                BuildCrumbs();
                UpdateStatus();
}

/// <summary>
/// The button offers the opposite theme. In dark mode it shows a sun and "Clair", in light mode a
/// moon and "Sombre".
/// </summary>
private void SyncThemeUi()
{
                themeImg.Source = Skin.Tile(Skin.Dark
                                ? Skin.Glyphs.Sun
                                : Skin.Glyphs.Moon, Rgb(51, 65, 85), false);
                themeText.Text = Skin.Dark ? Lang.T("Clair") : Lang.T("Sombre");
                miThSys.IsChecked = Skin.Mode == "system";
                miThLight.IsChecked = Skin.Mode == "light";
                miThDark.IsChecked = Skin.Mode == "dark";
}

private void SetView(string v)
{
                // Any unknown name falls back to details. Both controls always share the same
                // items, and only their visibility changes.
                view = v is "tiles" or "icons" ? v : "details";
                grid.IsVisible = view == "details";
                tiles.IsVisible = view != "details";
                tiles.ItemTemplate = TileTemplate(view == "icons");
                miVDetails.IsChecked = view == "details";
                miVTiles.IsChecked = view == "tiles";
                miVIcons.IsChecked = view == "icons";

                // The view is saved, then the list is rendered again only when there is something
                // to show.
                Settings.Set("View", view);
                if (currentItems.Count > 0) Render(null);
}

/// <summary>
/// Hiding sets both the sidebar and splitter columns to zero. Showing restores a width of 210 if
/// the sidebar is narrower than 60.
/// </summary>
private void ApplySidebar(bool show)
{
                miSidebar.IsChecked = show;
                sideHost.IsVisible = splitter.IsVisible = show;
                if (show)
                {
                                if (sideCol.Width.Value < 60) sideCol.Width = new GridLength(210);
                                splitCol.Width = new GridLength(4);
                }
                else
                {
                                sideCol.Width = new GridLength(0);
                                splitCol.Width = new GridLength(0);
                }
}

private void ToggleSidebar()
{
                bool show = !sideHost.IsVisible;
                // The width is saved before hiding, because ApplySidebar then sets it to zero.
                // Showing reads it back with the 140 floor.
                if (!show) Settings.Set("Sidebar.W", ((int)sideCol.Width.Value).ToString());
                else sideCol.Width = new GridLength(Math.Max(140, Settings.GetInt("Sidebar.W", 210)));
                ApplySidebar(show);
                Settings.SetBool("Sidebar", show);
}

private void FocusList()
{
                if (view == "details") grid.Focus();
                else tiles.Focus();
}

// ---- Démarrage ----
public string StartPath;

/// <summary>
/// Picks the first location. A start path opens as an archive if it is a file that lists, otherwise
/// it is shown as a folder. With no start, the last folder or the home folder is used. After that,
/// a language rebuild's computer view or inner folder takes over.
/// </summary>
private async Task Start()
{
                BuildSidebar();

                string path = StartPath;
                bool started = false;

                if (!string.IsNullOrEmpty(path))
                {
                                path = Path.GetFullPath(path);
                                // A file that fails to open falls through to the directory check,
                                // which fails for a file, so the last folder is shown instead.
                                bool ok = File.Exists(path) && await OpenArchive(path);
                                if (ok) started = true;
                                else if (Directory.Exists(path))
                                {
                                                ShowFs(path);
                                                started = true;
                                }
                }

                // here is still null only if nothing was shown yet.
                if (!started && here == null)
                {
                                string last = Settings.Get("LastDir", "");
                                ShowFs(last.Length > 0 && Directory.Exists(last) ? last : Platform.Home);
                }

                if (StartComputer) ShowFs("");
                if (StartInner != null && InArchive) ShowArchiveDir(StartInner);

                FocusList();

                if (pendingUpdate != null) ShowUpdateAvailable(pendingUpdate);
                // A missing archive library is reported after the first location is on screen.
                if (!LA.Available) await Ui.Error(this, LA.MissingMessage());
}

/// <summary>
/// Texts are fixed when controls are built, so a new window is created in the new language and
/// takes over position, size, state, pending update and location. It becomes the application's main
/// window before this one closes.
/// </summary>
private void SwitchLanguage(string choice)
{
                if (choice == Lang.Choice) return;
                Lang.Choose(choice);
                App.ApplyCulture();
                App.ApplyTexts();

                // L'intégration au clic droit, si elle est en place, est réinscrite dans la nouvelle langue
                try { if (ShellIntegration.IsInstalled) ShellIntegration.Install(); } catch { }

                // Reconstruit la fenêtre dans la nouvelle langue, là où on en était
                var win = new MainWindow { WindowStartupLocation = WindowStartupLocation.Manual, Position = Position, Width = Width, Height = Height, WindowState = WindowState, Topmost = Topmost };
                win.pendingUpdate = pendingUpdate;
                // In an archive, the rebuilt window reopens the archive and its current folder.
                // Otherwise it shows the computer view or the current folder.
                if (InArchive) { win.StartPath = arcShown; win.StartInner = inner; }
                else if (FsDir.Length == 0) win.StartComputer = true;
                else win.StartPath = FsDir;

                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime) lifetime.MainWindow = win;
                win.Show();
                Close();
}

/// <summary>
/// Files are opened as archives and folders are shown. A path that is neither is ignored.
/// </summary>
public async Task OpenPath(string p)
{
                if (File.Exists(p)) await OpenArchive(p);
                else if (Directory.Exists(p)) ShowFs(p);
}

// ---------- Vérification automatique ----------
// Au démarrage puis à intervalles aléatoires. Discret : pas de fenêtre tant qu'il n'y
// a rien à dire, et seule une mise à jour proposée dérange. Toute panne reste silencieuse.

private void ShowUpdateAvailable(UpdateInfo info)
{
                // Stored so the banner survives UpdateStatus, and so CmdUpdate installs this
                // version without checking again.
                pendingUpdate = info;
                btnUpdate.ClearValue(Button.BackgroundProperty);
                btnUpdate.Classes.Set("accent", true);
                updateImg.Source = Skin.Tile(Skin.Glyphs.Download, Rgb(22, 163, 74), true);
                updateText.Text = Lang.T("Mise à jour disponible ({0})", info.Version);
                updateText.FontWeight = FontWeight.Bold;
                ToolTip.SetTip(btnUpdate, Lang.T("ArchivePro {0} est disponible : clique pour l'installer", info.Version));
                stLeft.Text = Lang.T("Une nouvelle version d'ArchivePro ({0}) est disponible. Clique sur « Mise à jour disponible » pour l'installer.", info.Version);
}

/// <summary>
/// Waits a first random delay, then checks repeatedly with random delays from Updater. A check runs
/// only when no update is in progress and automatic checks are enabled. The autoStop token ends the
/// loop when the window closes.
/// </summary>
private async Task AutoCheckLoop()
{
                var rnd = new Random();
                var stop = autoStop.Token;
                try
                {
                                await Task.Delay(Updater.FirstDelay(rnd), stop);
                                while (true)
                                {
                                                if (!updating && Updater.AutoEnabled)
                                                {
                                                                UpdateInfo info = await Task.Run(() => Updater.CheckQuietAsync());
                                                                // After the check returns, a closed window stops
                                                                // here before any control is touched.
                                                                stop.ThrowIfCancellationRequested();

                                                                // A banner appears only for a newer version that has
                                                                // a download for this system and is newer than the
                                                                // one already pending.
                                                                if (info != null && !updating && info.Url != null && Updater.IsNewer(info)
                                                                                && (pendingUpdate == null || info.Version > pendingUpdate.Version))
                                                                                ShowUpdateAvailable(info);
                                                }

                                                await Task.Delay(Updater.NextDelay(rnd), stop);
                                }
                }
                catch (OperationCanceledException) { }
}

private async Task CmdUpdate()
{
                // The flag is cleared in finally, so a failed or cancelled update allows another
                // try.
                if (updating) return;
                updating = true;
                try { await RunUpdate(); }
                finally { updating = false; }
}

/// <summary>
/// Without a pending update, it first fetches the latest version info, reporting when it is not
/// newer or not built for this system. Then the dialog asks, the update is applied, failures are
/// explained, and the program restarts.
/// </summary>
private async Task RunUpdate()
{
                var info = pendingUpdate;
                if (info == null)
                {
                                var ferr = await Ui.RunOp(this, Lang.T("Recherche de mises à jour"), c =>
                                {
                                    c.Status = Lang.T("Connexion à {0}...", Updater.Site);
                                    // Runs inside RunOp's callback, which waits synchronously for
                                    // the fetch.
                                    info = Updater.FetchAsync().GetAwaiter().GetResult();
                                });
                                // A cancelled fetch ends silently, while other failures are shown
                                // with their message.
                                if (ferr is OperationCanceledException) return;
                                if (ferr != null) { await Ui.Error(this, Lang.T("Impossible de vérifier les mises à jour.\nVérifie ta connexion Internet.\n\n{0}", ferr.Message)); return; }

                                if (!Updater.IsNewer(info)) { await Ui.Info(this, Lang.T("Tu utilises la dernière version d'ArchivePro ({0}).", Updater.CurrentText)); return; }
                                if (info.Url == null) { await Ui.Info(this, Lang.T("ArchivePro {0} est sorti, mais pas encore pour ce système. Réessaie plus tard.", info.Version)); return; }
                }

                bool install = await new UpdateDialog(info).ShowAsync(this);
                // The dialog's own checkbox may have changed the setting.
                miAuto.IsChecked = Settings.GetBool("AutoUpdate", true);
                if (!install) return;

                var err = await Ui.RunOp(this, Lang.T("Mise à jour vers la version {0}", info.Version), c => Updater.Apply(c, info));
                if (err is OperationCanceledException) return;

                // Access errors, including IO errors whose message says "denied", get a specific
                // message about folder rights.
                if (err is UnauthorizedAccessException || (err is IOException && err.Message.Contains("denied", StringComparison.OrdinalIgnoreCase)))
                {
                                await Ui.Error(this, Lang.T("Impossible de remplacer le programme (droits insuffisants).\nPlace ArchivePro dans un dossier personnel, ou télécharge la nouvelle version sur le site :\n{0}", Updater.Site));
                                return;
                }
                if (err != null) { await Ui.Error(this, Lang.T("La mise à jour a échoué :\n{0}", err.Message)); return; }

                await Ui.Info(this, Lang.T("ArchivePro a été mis à jour vers la version {0}.\nLe programme va redémarrer.", info.Version));
                try { Updater.Restart(); }
                catch (Exception e) { await Ui.Error(this, Lang.T("La mise à jour est bien installée, mais ArchivePro n'a pas pu redémarrer tout seul.\nRelance-le toi-même.\n\nDétail : {0}", e.Message)); }
                // The window closes after the restart attempt, whether or not the restart worked.
                Close();
}

// ----------------------------------------------------------------------
// Barre latérale : accès rapides
// ----------------------------------------------------------------------
private void BuildSidebar()
{
                sidebar.Children.Clear();
                void Row(string text, string path, IImage icon)
                {
                                if (path == null || (!Directory.Exists(path) && !File.Exists(path))) return;
                                var row = new Border
                                {
                                                CornerRadius = new CornerRadius(6),
                                                Padding = new Thickness(10, 5),
                                                Cursor = new Cursor(StandardCursorType.Hand),
                                                Background = Brushes.Transparent,
                                                Child = new StackPanel
                                                {
                                                                Orientation = Orientation.Horizontal,
                                                                Spacing = 8,
                                                                Children =
                                                                {
                                                                        new Image { Source = icon, Width = 18, Height = 18 },
                                                                        new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis }
                                                                }
                                                }
                                };
                                ToolTip.SetTip(row, path);
                                row.PointerEntered  += (_, _) => row.Background = new SolidColorBrush(Skin.Hover);
                                row.PointerExited   += (_, _) => row.Background = Brushes.Transparent;
                                row.PointerReleased += async (_, e) =>
                                {
                                                // Only a left-button release navigates. A file opens
                                                // as an archive, and a folder is shown.
                                                if (e.InitialPressMouseButton != MouseButton.Left) return;
                                                if (File.Exists(path)) await OpenArchive(path);
                                                else ShowFs(path);
                                };
                                sidebar.Children.Add(row);
                }

                // Headings are upper-cased. The first one has a top margin of 2, each later one
                // 14.
                void Group(string t) => sidebar.Children.Add(Skin.Dyn(new TextBlock { Text = t.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.Bold, Margin = new Thickness(10, sidebar.Children.Count == 0 ? 2 : 14, 0, 4) }, TextBlock.ForegroundProperty, "ApMuted"));

                Group(Lang.T("Accès rapide"));
                foreach (var p in Platform.QuickFolders()) Row(p.Label, p.Path, Skin.FolderIcon(false));

                Group(Platform.ComputerLabel);
                // Screenshot mode lists a single drive.
                foreach (var p in Platform.Drives().Take(CaptureFile != null ? 1 : 100)) Row(p.Label, p.Path, Skin.DriveIcon());

                var recent = Settings.Recent().Where(File.Exists).ToList();
                if (recent.Count > 0)
                {
                                Group(Lang.T("Archives récentes"));
                                foreach (var r in recent) Row(Path.GetFileName(r), r, Skin.FileIcon(Path.GetExtension(r)));
                }
}

// ----------------------------------------------------------------------
// Barre d'adresse
// ----------------------------------------------------------------------
private string CurrentPathText()
{
                // For example, arcShown "C:\x\a.zip" and inner "docs/img/" give
                // "C:\x\a.zip\docs\img".
                if (InArchive)
                {
                                return arcShown + (inner.Length > 0 ? DirSep + inner.TrimEnd('/').Replace('/', DirSep) : "");
                }
                return FsDir.Length > 0 ? FsDir : Platform.ComputerLabel;
}

private string SelectedPathText()
{
                var sel = Selected();
                if (sel.Count == 0) return CurrentPathText();
                // One line per selected item. Archive items are written as the archive path
                // followed by their internal path with native separators.
                if (InArchive) return string.Join(Environment.NewLine, sel.Select(i => arcShown + DirSep + i.Full.Replace('/', DirSep)));
                return string.Join(Environment.NewLine, sel.Select(i => i.Full));
}

// Segments cliquables (Ctrl+L ou F4 pour éditer le texte)
private void BuildCrumbs()
{
                var segs = new List<KeyValuePair<string, Action>>
                {
                                new(Platform.ComputerLabel, () => ShowFs(""))
                };

                string dir = InArchive ? Path.GetDirectoryName(arcShown) : FsDir;
                if (!string.IsNullOrEmpty(dir))
                {
                                string root = Path.GetPathRoot(dir);
                                string acc = root;
                                // On Windows a root such as "C:\" is shown as "C:". Elsewhere the
                                // root is shown as "/".
                                segs.Add(new(Platform.Win ? root.TrimEnd('\\') : "/", () => ShowFs(root)));
                                foreach (var seg in dir[root.Length..].Split(DirSep, StringSplitOptions.RemoveEmptyEntries))
                                {
                                                acc = Path.Combine(acc, seg);
                                                // The path is copied inside each iteration. acc
                                                // lives outside the loop, and a lambda capturing it
                                                // would see only the final path.
                                                string target = acc;
                                                segs.Add(new(seg, () => ShowFs(target)));
                                }
                }
                if (InArchive)
                {
                                segs.Add(new("[ " + Path.GetFileName(arcShown) + " ]", () => ShowArchiveDir("")));
                                string acc = "";
                                foreach (var seg in inner.Split('/', StringSplitOptions.RemoveEmptyEntries))
                                {
                                                // Each archive segment targets the prefix up to and
                                                // including itself. For example, "a/b/" gives "a/"
                                                // and "a/b/".
                                                acc += seg + "/";
                                                string target = acc;
                                                segs.Add(new(seg, () => ShowArchiveDir(target)));
                                }
                }

                // Maquette (captures d'écran) : le vrai chemin est remplacé par des dossiers d'exemple
                if (CaptureFile != null)
                {
                                var docs = new KeyValuePair<string, Action>(Lang.T("Documents"), () => { });
                                var projects = new KeyValuePair<string, Action>(Lang.T("Mes projets"), () => { });
                                // Screenshot mode keeps the first segment and adds "Documents".
                                // Inside an archive, the segments from "[ name ]" onward follow,
                                // at most 9. Outside one, the single "Mes projets" segment
                                // follows.
                                segs = segs.Take(1).Append(docs).Concat(segs.SkipWhile(x => !x.Key.StartsWith("[")).DefaultIfEmpty(projects).Take(InArchive ? 9 : 1)).ToList();
                }

                // une seule ligne : une longue arborescence se replie en commençant
                // par la racine cliquable puis « … »
                if (segs.Count > 7) { var r = new List<KeyValuePair<string, Action>> { segs[0], new("…", EditAddress) }; r.AddRange(segs.Skip(segs.Count - 5)); segs = r; }
                // At most seven segments reach this point. Longer paths were cut to the root, "…"
                // and the last five, so ten segments become seven.
                RenderCrumbs(segs);
                // et toujours tenir dans la largeur : ce qui ne tiendrait pas est replié,
                // le dernier endroit reste visible
                double max = crumbHost.Bounds.Width - 4;
                // Skipped while editing or before the host has a width. Each pass first turns the
                // second segment into "…", then removes the segment after it, stopping once the
                // row fits or only root, "…" and the last segment remain.
                while (crumbs.IsVisible && max > 0 && segs.Count > 2)
                {
                                // Measuring with unlimited space gives the row's natural width,
                                // which is compared with the host width.
                                crumbs.Measure(Size.Infinity);
                                if (crumbs.DesiredSize.Width <= max) break;
                                if (segs[1].Key != "…") segs[1] = new("…", EditAddress);
                                else if (segs.Count > 3) segs.RemoveAt(2);
                                else break;
                                RenderCrumbs(segs);
                }
}

private void RenderCrumbs(List<KeyValuePair<string, Action>> segs)
{
                crumbs.Children.Clear();
                for (int i = 0; i < segs.Count; i++)
                {
                    // Separators go between segments only, never before the first.
                    if (i > 0) crumbs.Children.Add(Skin.Dyn(new TextBlock { Text = "›", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(1, 0) }, TextBlock.ForegroundProperty, "ApMuted"));

                    var seg = segs[i];
                    // The current location, the last segment, is bold.
                    bool last = i == segs.Count - 1;
                    var b = new Button
                    {
                        Content = new TextBlock { Text = seg.Key, FontWeight = last ? FontWeight.Bold : FontWeight.Normal },
                        Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 3),
                        Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center
                    };
                    b.Click += (_, _) => seg.Value();
                    crumbs.Children.Add(b);
                }
}

// Ctrl+L, F4 et clic sur l'espace vide : transformer les segments en texte éditable
private void EditAddress()
{
                addr.Text = CurrentPathText();
                crumbs.IsVisible = false;
                addr.IsVisible = true;
                addr.Focus();
                addr.SelectAll();
}

private void EndEdit()
{
                // Makes a second call a no-op, as when Enter is followed by LostFocus.
                if (!addr.IsVisible) return;
                addr.IsVisible = false;
                crumbs.IsVisible = true;
                BuildCrumbs();
}

// ----------------------------------------------------------------------
// Tri
// ----------------------------------------------------------------------
private void Decorate(Item it)
{
                // Sets the icon and type text used by the Type column, sorting and the tile
                // subtitle. For drives, Size holds free space, and a negative value shows
                // "Lecteur".
                if (it.Up) { it.Icon = Skin.FolderIcon(true);  it.Type = Lang.T("Dossier parent"); }
                else if (it.Drive) { it.Icon = Skin.DriveIcon(); it.Type = it.Size >= 0 ? Lang.T("{0} libres", Arc.Size(it.Size)) : Lang.T("Lecteur"); }
                else if (it.Dir)   { it.Icon = Skin.FolderIcon(false); it.Type = Lang.T("Dossier"); }
                else              { it.Icon = Skin.FileIcon(Path.GetExtension(it.Name)); it.Type = Skin.TypeName(it.Name, false); }
}

// ----------------------------------------------------------------------
// Affichage du système de fichiers
// ----------------------------------------------------------------------
private void Record()
{
                // Called by every ShowFs and ShowArchiveDir. The previous location is pushed only
                // when its key differs and history isn't being replayed, so a refresh adds
                // nothing.
                var loc = new Loc { Fs = FsDir, Arc = arcShown, Inner = inner };
                if (!historyNav && here != null && here.Key != loc.Key)
                {
                                back.Push(here);
                                // A new location clears the forward history.
                                fwd.Clear();
                }
                here = loc;
                btnBack.IsEnabled = back.Count > 0;
                btnFwd.IsEnabled  = fwd.Count > 0;
                BuildCrumbs();

                // The title is the archive name with a read-only note for volume sets, the
                // computer label, or the folder name. A root has no name, so its full path is
                // used.
                string title = InArchive
                                ? Path.GetFileName(arcShown) + (arcReadOnly ? Lang.T(" (volumes, lecture seule)") : "")
                                : FsDir.Length == 0 ? Platform.ComputerLabel : (Path.GetFileName(FsDir.TrimEnd(DirSep)) is { Length: > 0 } n ? n : FsDir);
                Title = title + " - ArchivePro";
}

private async Task GoHistory(bool backward)
{
                // Going back pops from back and pushes the current location onto fwd. Going
                // forward does the reverse.
                var src = backward ? back : fwd;
                var dst = backward ? fwd : back;
                if (src.Count == 0) return;

                var target = src.Pop();
                // Stops Record from pushing and clearing while it replays the target.
                historyNav = true;
                try
                {
                                if (here != null) dst.Push(here);

                                // A disk location is shown directly. A location in the current
                                // archive changes only the inner folder. Another archive is
                                // reopened first.
                                if (target.Arc == null) ShowFs(target.Fs);
                                else if (target.Arc == arcShown) ShowArchiveDir(target.Inner);
                                else if (await OpenArchive(target.Arc)) ShowArchiveDir(target.Inner);
                }
                finally { historyNav = false; }

                btnBack.IsEnabled = back.Count > 0;
                btnFwd.IsEnabled = fwd.Count > 0;
}

/// <summary>
/// The listing is built before any state changes, so an error shows a message and leaves the
/// current view as it was. An empty dir lists the drives with their free space.
/// </summary>
public void ShowFs(string dir, string select = null)
{
                var items = new List<Item>();
                try
                {
                                if (dir.Length == 0)
                                {
                                                foreach (var p in Platform.Drives()) items.Add(new Item { Name = p.Label, Full = p.Path, Dir = true, Drive = true, Size = p.Free });
                                }
                                else
                                {
                                                var d = new DirectoryInfo(dir);
                                                items.Add(new Item { Name = "..", Up = true, Dir = true });
                                                foreach (var sub in d.EnumerateDirectories())
                                                {
                                                                if (!showHidden && Platform.IsHidden(sub)) continue;
                                                                items.Add(new Item { Name = sub.Name, Full = sub.FullName, Dir = true, Time = SafeTime(sub) });
                                                }
                                                foreach (var f in d.EnumerateFiles())
                                                {
                                                                if (!showHidden && Platform.IsHidden(f)) continue;
                                                                // A length that can't be read stays -1, the value
                                                                // for an unknown size.
                                                                long sz = -1; try { sz = f.Length; } catch { }
                                                                items.Add(new Item { Name = f.Name, Full = f.FullName, Size = sz, Time = SafeTime(f) });
                                                }
                                }
                }
                catch (Exception e) { Ui.Error(this, e.Message); return; }

                // Closing the previous archive here also deletes its joined copy.
                CloseArchive();
                FsDir = dir;
                filter.Text = "";
                Record();
                Fill(items, select);
}

/// <summary>
/// MinValue makes TimeText empty for an unreadable time.
/// </summary>
private static DateTime SafeTime(FileSystemInfo f) { try { return f.LastWriteTime; } catch { return DateTime.MinValue; } }

private void CloseArchive()
{
                // Only a joined copy (arc different from arcShown) is deleted. The user's own file
                // is never touched.
                if (arc != null && arc != arcShown) { try { File.Delete(arc); } catch { } }
                arc = null; arcShown = null; inner = ""; Entries = new(); arcReadOnly = false;
}

// ----------------------------------------------------------------------
// Ouverture d'une archive
// ----------------------------------------------------------------------
public async Task<bool> OpenArchive(string path)
{
                path = Path.GetFullPath(path);
                string real = path;
                List<Entry> list = null;
                bool joined = path.EndsWith(".001", StringComparison.OrdinalIgnoreCase);

                // For example, "/x/data.zip.001" is read from "<temp>/data.zip".
                if (joined) real = Path.Combine(Temp.NewDir(), Path.GetFileName(path[..^4]));

                if (!await Ui.RunArc(this, Lang.T("Ouverture de l'archive"), path, (c,pw) => { if (joined && !File.Exists(real)) { c.Status = Lang.T("Assemblage des volumes..."); Arc.Join(c, path, real); } c.Status = Lang.T("Lecture du contenu..."); list = Arc.List(c, real, pw); })) return false;

                CloseArchive();
                arc = real; arcShown = path; arcReadOnly = joined;
                // FsDir is set to the archive's folder, which is where GoUp and StartDir lead.
                Entries = list; FsDir = Path.GetDirectoryName(path);
                Settings.AddRecent(path);
                BuildSidebar();
                ShowArchiveDir("");
                return true;
}

/// <summary>
/// Folders are derived from the entry paths. With inner "", the entries "a/b.txt" (10 bytes),
/// "a/c/d.txt" (5 bytes) and "e.txt" give a folder "a" of 15 bytes and a file "e.txt".
/// </summary>
public void ShowArchiveDir(string dir, string select = null)
{
                inner = dir;
                var folders = new Dictionary<string, Item>(StringComparer.Ordinal);
                var files = new List<Item>();

                foreach (var e in Entries)
                {
                                // The prefix is matched by ordinal comparison. "docs/" matches
                                // "docs/x" but not "docs2/x".
                                if (!e.Path.StartsWith(inner, StringComparison.Ordinal)) continue;
                                var rest = e.Path[inner.Length..];
                                // The entry for the current folder itself leaves nothing after the
                                // prefix and is skipped.
                                if (rest.Length == 0) continue;

                                int k = rest.IndexOf('/');
                                if (k >= 0 || e.IsDir)
                                {
                                                string name = k >= 0 ? rest[..k] : rest;
                                                // The dictionary makes each folder appear once,
                                                // however many entries lie below it.
                                                if (!folders.TryGetValue(name, out var it)) { it = new Item { Name = name, Full = inner + name, Dir = true, Size = 0, Packed = 0 }; folders[name] = it; }
                                                // Sizes add up. If any packed size under the folder
                                                // is unknown, the folder's packed size becomes -1
                                                // and stays -1.
                                                if (!e.IsDir) { it.Size += e.Size; if (e.Packed >= 0 && it.Packed >= 0) it.Packed += e.Packed; else it.Packed = -1; }
                                                // Only an entry naming the folder itself, with no
                                                // further '/', can set the folder's time.
                                                if (k < 0 && e.Time > it.Time) it.Time = e.Time;
                                }
                                else files.Add(new Item { Name = rest, Full = e.Path, Size = e.Size, Packed = e.Packed, Time = e.Time, Entry = e });
                }

                var items = new List<Item> { new Item { Name = "..", Up = true, Dir = true } };
                items.AddRange(folders.Values);
                items.AddRange(files);

                filter.Text = "";
                Record();
                Fill(items, select);
}

private void Fill(List<Item> items, string select)
{
                // Icons and types are set once per location, not on every filter or sort.
                foreach (var i in items) Decorate(i);
                currentItems = items;
                Render(select);
}

private int Compare(Item a, Item b)
{
                // ".." always comes first, and folders come before files whatever the direction.
                // Only the column result is reversed when sorting descending.
                if (a.Up) return -1; if (b.Up) return 1;
                if (a.Dir != b.Dir) return a.Dir ? -1 : 1;
                int c = sortCol switch
                {
                                1 => a.Size.CompareTo(b.Size),
                                2 => a.Packed.CompareTo(b.Packed),
                                3 => Arc.CompareText(a.Type, b.Type),
                                4 => a.Time.CompareTo(b.Time),
                                5 => string.CompareOrdinal(a.Crc, b.Crc),
                                _ => 0
                };
                // Ties, and column 0, fall back to comparing names.
                if (c == 0) c = Arc.CompareText(a.Name, b.Name);
                return sortAsc ? c : -c;
}

private void Render(string select)
{
                string f = (filter.Text ?? "").Trim();
                // The filter is a case-insensitive substring match on the name that always keeps
                // "..".
                IEnumerable<Item> filtered = f.Length == 0
                                ? currentItems
                                : currentItems.Where(i => i.Up || i.Name.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0);

                var shown = filtered.ToList();
                var up = shown.Where(i => i.Up).ToList();
                var rest = shown.Where(i => !i.Up).ToList();
                rest.Sort(Compare);
                // ".." is split out before sorting and put back first.
                shown = up.Concat(rest).ToList();

                for (int i = 0; i < grid.Columns.Count; i++)
                                grid.Columns[i].Header = ColNames[i] + (i == sortCol ? (sortAsc ? "  ▲" : "  ▼") : "");

                // Both controls always receive the same list, so switching views keeps the
                // contents.
                grid.ItemsSource = shown; tiles.ItemsSource = shown;
                // The item to select is found by name, with the platform's path comparison.
                var sel = select == null ? null : shown.FirstOrDefault(i => string.Equals(i.Name, select, Platform.PathCmp));
                if (sel != null) { grid.SelectedItem = sel; tiles.SelectedItem = sel;
                                // Scrolling is posted so it runs after the new items are laid out.
                                // Failures are ignored.
                                Dispatcher.UIThread.Post(() => { try { if (view == "details") grid.ScrollIntoView(sel, null); else tiles.ScrollIntoView(sel); } catch { } }); }
                else if (shown.Count > 0)
                                Dispatcher.UIThread.Post(() => { try { if (view == "details") grid.ScrollIntoView(shown[0], null); } catch { } });

                UpdateStatus();
}

private void UpdateStatus()
{
                // Counts come from the unfiltered items, leaving out ".." and drives. Folder sizes
                // don't count toward the total.
                var shown = currentItems.Where(i => !i.Up && !i.Drive).ToList();
                var sel = Selected();
                long total = shown.Where(i => !i.Dir).Sum(i => Math.Max(0L, i.Size));
                string filt = (filter.Text ?? "").Trim();
                // The rows shown, leaving out the ".." row; the computer view has none.
                int n = (grid.ItemsSource as IEnumerable<Item>)?.Count(i => !i.Up) ?? 0;

                stLeft.Text = sel.Count > 0
                                ? Lang.T("{0} élément(s) sélectionné(s) · {1}", sel.Count, Arc.Size(sel.Sum(i => Math.Max(0L, i.Size))))
                                : Lang.T("{0} dossier(s) · {1} fichier(s) · {2}",
                                  shown.Count(i => i.Dir), shown.Count(i => !i.Dir), Arc.Size(total))
                                + (filt.Length > 0 ? Lang.T("   —   filtre « {0} » : {1} résultat(s)", filt, Math.Max(0, n)) : "");

                // The update notice replaces the counts only when nothing is selected, no filter
                // is active and no archive is open.
                if (pendingUpdate != null && sel.Count == 0 && filt.Length == 0 && !InArchive)
                                stLeft.Text = Lang.T("Une nouvelle version d'ArchivePro ({0}) est disponible. Clique sur « Mise à jour disponible » pour l'installer.", pendingUpdate.Version);

                stRight.Text = "";
                ratio.IsVisible = false;
                if (InArchive)
                {
                                long full = Entries.Sum(e => e.Size);
                                long packed = Entries.Where(e => e.Packed >= 0).Sum(e => e.Packed);
                                string fmt = Path.GetExtension(arcShown).ToUpperInvariant().TrimStart('.');
                                // ".001" is stripped for detection, so "x.zip.001" is detected
                                // from "x.zip". An undetected format is labelled read-only.
                                if (Formats.Detect(arcShown.EndsWith(".001") ? arcShown[..^4] : arcShown) == Fmt.Other) fmt = Lang.T("{0} (lecture seule)", fmt);

                                if (packed > 0 && full > 0)
                                {
                                                // For example, 1000 bytes packed to 250 gives a gain
                                                // of 0.75: "75 %" and a fill of 67.5 of 90 units.
                                                // The fill is at least 8.
                                                double gain = 1.0 - packed / (double)full;
                                                stRight.Text = Lang.T("{0}  ·  {1} → {2}  ·  gain {3:0} %  ", fmt, Arc.Size(full), Arc.Size(packed), Math.Max(0, gain * 100));
                                                ratio.IsVisible = true;
                                                ratioFill.Width = Math.Max(8, 90 * Math.Max(0, Math.Min(1, gain)));
                                }
                                else
                                                stRight.Text = Lang.T("{0}  ·  {1} fichier(s), {2}", fmt, Entries.Count(e => !e.IsDir), Arc.Size(full));
                }
}

private List<Item> Selected()
{
                // Reads the visible control. ".." is never part of a selection.
                var sel = view == "details" ? grid.SelectedItems : tiles.SelectedItems;
                return (sel ?? new List<Item>()).Cast<Item>().Where(i => !i.Up).ToList();
}

private Item Focused() => (view == "details" ? grid.SelectedItem : tiles.SelectedItem) as Item;

/// <summary>
/// Inside an archive, a folder opens its prefix plus "/", and a file is extracted and opened. On
/// disk, a folder is shown, an archive opens here, and any other file opens with the system.
/// </summary>
private async Task Activate(Item it)
{
                if (it.Up) { await GoUp(); return; }

                if (InArchive)
                {
                                if (it.Dir) ShowArchiveDir(it.Full + "/");
                                else await ViewEntry(it);
                                return;
                }

                if (it.Dir) { ShowFs(it.Full); return; }
                if (Formats.IsArchive(it.Full)) await OpenArchive(it.Full);
                else
                {
                                try { Platform.OpenFile(it.Full); }
                                catch (Exception e) { await Ui.Error(this, e.Message); }
                }
}

private async Task GoUp()
{
                if (InArchive)
                {
                                // For example, inner "a/b/" is trimmed to "a/b", giving
                                // ShowArchiveDir("a/") with "b" selected.
                                if (inner.Length > 0)
                                {
                                                var t = inner.TrimEnd('/');
                                                int k = t.LastIndexOf('/');
                                                ShowArchiveDir(k < 0 ? "" : t[..(k + 1)], t[(k + 1)..]);
                                }
                                else
                                {
                                                // Remonter hors de l'archive : le dossier parent est montré, l'archive y est sélectionnée
                                                ShowFs(Path.GetDirectoryName(arcShown), Path.GetFileName(arcShown));
                                }
                                return;
                }

                // The computer view has no parent.
                if (FsDir.Length == 0) return;
                // The trailing separator is trimmed so that GetParent returns the real parent,
                // except for a root like "/" or "C:\", which trimmed would name the drive's
                // current folder. A null parent means the root was reached, and the computer view
                // is shown.
                var parent = Directory.GetParent(Path.GetPathRoot(FsDir) != FsDir ? FsDir.TrimEnd(DirSep) : FsDir);
                // The folder just left is selected in the parent's list.
                if (parent == null) ShowFs(""); else ShowFs(parent.FullName, Path.GetFileName(FsDir.TrimEnd(DirSep)));
                await Task.CompletedTask;
}

/// <summary>
/// An empty text or the computer's name shows the drives. Otherwise quotes are trimmed, environment
/// variables are expanded and "~" means home outside Windows. Then the text is tried as a path
/// inside the open archive, a folder, and finally an archive.
/// </summary>
private async Task GoAddress(string p)
{
                if (p.Length == 0 || p.Equals(Platform.ComputerLabel, StringComparison.OrdinalIgnoreCase) || p.Equals(Lang.T("Ordinateur"), StringComparison.OrdinalIgnoreCase)) { ShowFs(""); return; }
                p = Environment.ExpandEnvironmentVariables(p.Trim('"'));
                if (!Platform.Win && (p == "~" || p.StartsWith("~/"))) p = Platform.Home + p[1..];

                if (InArchive && p.StartsWith(arcShown + DirSep, Platform.PathCmp))
                {
                                // For example, "C:\x\a.zip\docs\img" with arcShown "C:\x\a.zip"
                                // opens inner "docs/img/".
                                string rest = p[(arcShown.Length + 1)..].Replace(DirSep, '/').Trim('/');
                                ShowArchiveDir(rest.Length > 0 ? rest + "/" : "");
                                return;
                }
                if (Directory.Exists(p)) { ShowFs(Path.GetFullPath(p)); return; }
                if (File.Exists(p) && await OpenArchive(p)) return;

                await Ui.Error(this, Lang.T("Chemin introuvable :\n{0}", p));
}

// Utilisé par Outils > Rechercher pour montrer un résultat dans l'explorateur
public void Reveal(string tag)
{
                if (tag.StartsWith("arc:"))
                {
                                // An archive result is ignored when no archive is open any more.
                                if (!InArchive) return;
                                string p = tag[4..];
                                int k = p.LastIndexOf('/');
                                ShowArchiveDir(k < 0 ? "" : p[..(k + 1)], p[(k + 1)..]);
                }
                else ShowFs(Path.GetDirectoryName(tag), Path.GetFileName(tag));
                // Brings this window to the front after the search window's double-click.
                Activate();
                FocusList();
}

/// <summary>
/// Inside an archive, the same file is listed again. The current folder is kept if some entry still
/// lies under it, otherwise the top is shown. On disk the folder is read again, and Record adds no
/// history for the same location.
/// </summary>
public async Task Reload()
{
                if (InArchive)
                {
                                string keep = inner;
                                List<Entry> list = null;
                                var a = arc;
                                if (await Ui.RunArc(this, Lang.T("Actualisation"), arcShown, (c,pw) => list = Arc.List(c,a,pw))) { Entries = list; bool ok = keep.Length == 0 || Entries.Any(e => e.Path.StartsWith(keep, StringComparison.Ordinal)); ShowArchiveDir(ok ? keep : ""); }
                }
                else ShowFs(FsDir);
}

// ----------------------------------------------------------------------
// Clavier , souris
// ----------------------------------------------------------------------
private void ListKey(object s, KeyEventArgs e)
{
                // Keys typed into a text box pass through untouched.
                if (e.Source is TextBox) return;

                if (e.Key == Key.Back)                { _ = GoUp(); e.Handled = true; return; }
                if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None) { var f = Focused(); if (f != null) _ = Activate(f); e.Handled = true; return; }
                if (e.Key == Key.Delete)               { _ = CmdDelete(); e.Handled = true; return; }
                if (e.Key == Key.F2)                   { _ = CmdRename(); e.Handled = true; return; }
                if (e.Key == Key.A && e.KeyModifiers == Mod) { SelectAll(true); e.Handled = true; return; }
                // On macOS, Cmd+Down opens the focused item, like Enter.
                if (OperatingSystem.IsMacOS() && e.Key == Key.Down && e.KeyModifiers == KeyModifiers.Meta) { var f = Focused(); if (f != null) _ = Activate(f); e.Handled = true; }
}

/// <summary>
/// With all false, the selection is inverted: every shown item that isn't selected becomes
/// selected, and the rest are deselected.
/// </summary>
private void SelectAll(bool all)
{
                var list = (grid.ItemsSource as IEnumerable<Item>)?.ToList() ?? new List<Item>();
                // L'inversion part de la sélection actuelle
                var cur = Selected().ToHashSet();
                var add = list.Where(i => !i.Up && (all || !cur.Contains(i))).ToList();
                if (view == "details")
                {
                                grid.SelectedItems.Clear();
                                foreach (var i in add) grid.SelectedItems.Add(i);
                }
                else
                {
                                tiles.SelectedItems.Clear();
                                foreach (var i in add) tiles.SelectedItems.Add(i);
                }
}

private async Task SelectGroup()
{
                string mask = await InputDialog.Ask(this, Lang.T("Sélectionner un groupe"), Lang.T("Masque de sélection (ex : *.txt;*.doc) :"), "*.*");
                if (mask == null) return;
                // "*.*" becomes "*", so names without a dot match too. Matching ignores case, and
                // matches are added to the existing selection.
                var rx = Arc.Wildcards(mask.Replace("*.*", "*"), false);
                var list = (grid.ItemsSource as IEnumerable<Item>)?.ToList() ?? new List<Item>();
                foreach (var i in list.Where(i => !i.Up && rx.IsMatch(i.Name)))
                                if (view == "details") grid.SelectedItems.Add(i); else tiles.SelectedItems.Add(i);
}

/// <summary>
/// Refuses joined volume sets and formats that aren't detected, with a message for each.
/// </summary>
private async Task<bool> CanModify()
{
                if (arcReadOnly) { await Ui.Error(this, Lang.T("Une archive en plusieurs volumes ne peut pas être modifiée. Joins d'abord les volumes (Outils > Joindre des volumes).")); return false; }
                if (Formats.Detect(arcShown) == Fmt.Other) { await Ui.Error(this, Lang.T("Ce format ({0}) est en lecture seule.\nUtilise « Convertir » pour le transformer en ZIP ou 7Z.", Path.GetExtension(arcShown))); return false; }
                return true;
}

private bool Encrypted() => Entries.Any(e => e.Encrypted);

// Modifie l'archive puis la relit ; select = nom à sélectionner une fois revenu dedans
private async Task ModifyArchive(string title, Action<string> modify, string select = null)
{
                if (!await CanModify()) return;
                // arc is copied before the work starts, so the background work keeps this archive
                // even if the view changes.
                var a = arc;
                bool enc = Encrypted();
                // When any entry is encrypted and no password was given, PasswordException is
                // thrown before repacking. The modify callback gets the root folder of the
                // unpacked contents.
                if (!await Ui.RunArc(this, title, arcShown, (c, pw) => { if (enc && string.IsNullOrEmpty(pw)) throw new PasswordException(); Arc.Repack(c, a, pw, enc, modify); })) return;
                await Reload();
                // Reload keeps the current folder, then the given name is selected in it.
                if (select != null) ShowArchiveDir(inner, select);
}

// Endroit proposé par défaut pour Ajouter et Ouvrir
private string StartDir => InArchive ? Path.GetDirectoryName(arcShown) : FsDir.Length > 0 ? FsDir : Platform.Home;

// ----- Fichier -----
private async Task CmdOpen() { var f = await Ui.OpenFiles(this, Lang.T("Ouvrir une archive"), false, StartDir, Ui.ArchiveFiles); if (f.Count > 0) await OpenArchive(f[0]); }

private async Task CmdAdd()
{
                if (InArchive)
                {
                                if (!await CanModify()) return;
                                var f = await Ui.OpenFiles(this, Lang.T("Ajouter des fichiers à {0}", Path.GetFileName(arcShown)), true, Path.GetDirectoryName(arcShown));
                                if (f.Count > 0) await AddToArchive(f);
                                return;
                }
                // Hors de l'archive : la sélection part dans une nouvelle archive
                var sel = Selected().Where(i => !i.Drive).Select(i => i.Full).ToList();
                if (await Ui.CreateArchives(this, sel)) ShowFs(FsDir);
}

private async Task CmdAddFolder()
{
                var d = await Ui.PickFolder(this, Lang.T("Dossier à ajouter"), StartDir);
                if (d == null) return;
                if (InArchive)
                {
                                if (await CanModify()) await AddToArchive(new List<string> { d });
                }
                else if (await Ui.CreateArchives(this, new List<string> { d })) ShowFs(FsDir);
}

// Depuis l'explorateur, le dossier d'arrivée de l'ajout est celui qui est affiché dans l'archive
private async Task AddToArchive(List<string> files)
{
                // Files are copied into the unpacked tree at the folder currently shown inside the
                // archive.
                string target = inner.Replace('/', DirSep);
                await ModifyArchive(Lang.T("Ajout à l'archive"), (d) => { var into = Path.Combine(d, target); foreach (string f in files) Arc.CopyInto(f, into); }, null);
}

private async Task DropFiles(List<string> files)
{
                // Dropping onto an open archive adds the files to the folder shown.
                if (InArchive) { if (await CanModify()) await AddToArchive(files); return; }

                // Un seul fichier reconnu comme archive : on l'ouvre
                if (files.Count == 1 && File.Exists(files[0]) && Formats.IsArchive(files[0]))
                {
                                await OpenArchive(files[0]);
                                return;
                }
                // Sinon : création d'une archive à partir des éléments déposés
                if (await Ui.CreateArchives(this, files)) ShowFs(FsDir);
}

/// <summary>
/// Disk items are dragged as they are. Archive items are first extracted to a temporary folder,
/// then offered as storage items. Errors end the drag silently, and dragging is reset in finally.
/// </summary>
private async Task DragOut(PointerEventArgs e)
{
                var sel = Selected().Where(i => !i.Drive).ToList();
                if (sel.Count == 0) return;

                dragging = true;
                try
                {
                                List<string> items;
                                if (!InArchive) items = sel.Select(i => i.Full).ToList();
                                else
                                {
                                                string tmp = Temp.NewDir();
                                                var a = arc;
                                                var pats = sel.Select(i => i.Full).ToList();
                                                // Removes the current folder's levels. With inner
                                                // "docs/img/" (depth 2), "docs/img/a.png" lands as
                                                // "<tmp>/a.png".
                                                int strip = Depth(inner);
                                                if (!await Ui.RunArc(this, Lang.T("Préparation du glisser-déposer"), arcShown, (c,pw) => Arc.Extract(c, a, tmp, pats, strip, pw, 0, false, false))) return;
                                                // Items that didn't extract are left out of the
                                                // drag.
                                                items = sel.Select(i => Path.Combine(tmp, i.Name)).Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
                                }

                                var storageItems = new List<IStorageItem>();
                                foreach (var path in items)
                                {
                                                IStorageItem item;
                                                if (Directory.Exists(path))
                                                                item = await StorageProviderExtensions.TryGetFolderFromPathAsync(this.StorageProvider, path);
                                                else
                                                                item = await StorageProviderExtensions.TryGetFileFromPathAsync(this.StorageProvider, path);
                                                if (item != null) storageItems.Add(item);
                                }

                                if (storageItems.Count == 0) return;

                                var dataObj = new DataObject();
                                dataObj.Set(DataFormats.Files, storageItems);
                                await DragDrop.DoDragDrop(e, dataObj, DragDropEffects.Copy);
                }
                catch { }
                finally { dragging = false; }
}

/// <summary>
/// Counts the '/' characters: "a/b/" gives 2, the top level gives 0.
/// </summary>
private static int Depth(string innerDir) => innerDir.Count(ch => ch == '/');

private List<string> SelectedArchives() => Selected().Where(i => !i.Dir && Formats.IsArchive(i.Full)).Select(i => i.Full).ToList();

// Extraction d'une archive entière, utilisable depuis n'importe quelle fenêtre du programme
public static async Task<bool> ExtractStandalone(Window owner, string arcPath, string dest)
{
                string real = arcPath;
                bool joined = arcPath.EndsWith(".001", StringComparison.OrdinalIgnoreCase);
                if (joined) real = Path.Combine(Temp.NewDir(), Path.GetFileName(arcPath[..^4]));
                // A ".001" set is joined into a temporary copy before the whole archive is
                // extracted.
                return await Ui.RunArc(owner, Lang.T("Extraction de {0}", Path.GetFileName(arcPath)), arcPath, (c, pw) => { if (joined && !File.Exists(real)) Arc.Join(c, arcPath, real); Arc.Extract(c, real, dest, null, 0, pw, 0, false, false); });
}

// Dossier au nom de l'archive, sans ses extensions
private static string NameDir(string dir, string arcPath) => Path.Combine(dir, Path.GetFileName(Formats.StripExt(Formats.StripExt(arcPath))));

/// <summary>
/// Mode 0 asks with a dialog, mode 1 extracts next to the archive, mode 2 into a folder named after
/// it. Inside an archive the selection, or everything, is extracted. On disk each selected archive
/// is extracted.
/// </summary>
private async Task CmdExtract(int mode)
{
                if (InArchive)
                {
                                var sel = Selected();
                                string arcDir = Path.GetDirectoryName(arcShown);
                                string named = NameDir(arcDir, arcShown);
                                string dest = mode == 1 ? arcDir : named;

                                List<string> pats = sel.Count > 0 ? sel.Select(i => i.Full).ToList() : null;
                                // Selected items lose the current folder's levels. A full
                                // extraction keeps every path.
                                int strip = sel.Count > 0 ? Depth(inner) : 0;
                                // Modes 1 and 2 open the destination afterwards. Mode 0 takes the
                                // choice from the dialog.
                                int ow = 0; bool flat = false, noT = false, open = mode != 0, delArc = false;

                                if (mode == 0)
                                {
                                                var dlg = new ExtractDialog(Path.GetFileName(arcShown), named, sel.Count > 0);
                                                if (!await dlg.ShowAsync(this)) return;
                                                dest = dlg.Dest; ow = dlg.Overwrite; flat = dlg.Flatten; noT = dlg.NoTimes; open = dlg.OpenAfter; delArc = dlg.DeleteArchive;
                                                if (!dlg.SelectedOnly) { pats = null; strip = 0; }
                                                // Mot de passe retenu pour cette archive
                                                if (dlg.Password.Length > 0) Ui.SetPassword(arcShown, dlg.Password);
                                }

                                var a = arc;
                                if (!await Ui.RunArc(this, Lang.T("Extraction"), arcShown, (c, pw) => Arc.Extract(c, a, dest, pats, strip, pw, ow, flat, noT))) return;
                                if (open) Platform.OpenFolder(dest);
                                if (delArc)
                                {
                                                string ap = arcShown;
                                                var vols = ap.EndsWith(".001") ? Arc.Volumes(ap) : new List<string> { ap };
                                                // Showing the parent folder closes the archive
                                                // first, then every volume is recycled and the
                                                // folder is listed again.
                                                ShowFs(Path.GetDirectoryName(ap));
                                                await Ui.Recycle(this, vols);
                                                ShowFs(FsDir);
                                }
                }
                else
                {
                                var archives = SelectedArchives();
                                if (archives.Count == 0) { await Ui.Info(this, Lang.T("Sélectionne une ou plusieurs archives à extraire.")); return; }

                                string dst = FsDir;
                                // Mode 2 gives each archive its own named folder. Modes 0 and 1
                                // share the destination unless the dialog asks otherwise.
                                bool sep = mode == 2;
                                int ow = 0; bool flat = false, noT = false, open = false, del = false;

                                if (mode == 0)
                                {
                                                string named = archives.Count == 1 ? NameDir(FsDir, archives[0]) : FsDir;
                                                var dlg = new ExtractDialog(archives.Count == 1 ? Path.GetFileName(archives[0]) : Lang.T("{0} archives", archives.Count), named, false, archives.Count > 1);
                                                if (!await dlg.ShowAsync(this)) return;
                                                dst = dlg.Dest; ow = dlg.Overwrite; flat = dlg.Flatten; noT = dlg.NoTimes; open = dlg.OpenAfter; del = dlg.DeleteArchive;
                                                sep = archives.Count > 1 && dlg.SeparateFolders;
                                                if (dlg.Password.Length > 0) foreach (string x in archives) Ui.SetPassword(x, dlg.Password);
                                }

                                foreach (string a in archives)
                                {
                                                string target = sep ? NameDir(dst, a) : dst;
                                                string real = a;
                                                bool joined = a.EndsWith(".001", StringComparison.OrdinalIgnoreCase);
                                                if (joined) real = Path.Combine(Temp.NewDir(), Path.GetFileName(a[..^4]));

                                                bool done = await Ui.RunArc(this, Lang.T("Extraction de {0}", Path.GetFileName(a)), a, (c,pw) => { if (joined && !File.Exists(real)) Arc.Join(c, a, real); Arc.Extract(c, real, target, null, 0, pw, ow, flat, noT); });
                                                // The joined copy of a volume set is removed once
                                                // the set is extracted.
                                                if (joined) Temp.Delete(Path.GetDirectoryName(real));
                                                // A failed or cancelled archive stops the rest, and
                                                // that archive isn't recycled.
                                                if (!done)
                                                                break;
                                                if (del) await Ui.Recycle(this, joined ? Arc.Volumes(a) : new List<string> { a });
                                }
                                if (open) Platform.OpenFolder(dst);
                                ShowFs(FsDir);
                }
}

private async Task CmdTest()
{
                // Each pair holds the shown path and the file actually read.
                var list = new List<KeyValuePair<string,string>>();   // affiché / réel
                if (InArchive) list.Add(new(arcShown, arc));
                else foreach (var a in SelectedArchives()) list.Add(new(a, a));

                if (list.Count == 0) { await Ui.Info(this, Lang.T("Sélectionne une archive à tester.")); return; }

                var ok = new List<string>();
                foreach (var (shown, real0) in list)
                {
                                string real = real0;
                                // Inside an archive the file read is already joined, so only a set
                                // selected on disk is joined here.
                                bool joined = !InArchive && shown.EndsWith(".001", StringComparison.OrdinalIgnoreCase);
                                if (joined) real = Path.Combine(Temp.NewDir(), Path.GetFileName(shown[..^4]));
                                if (await Ui.RunArc(this, Lang.T("Test de {0}", Path.GetFileName(shown)), shown, (c,pw) => { if (joined && !File.Exists(real)) Arc.Join(c, shown, real); Arc.Test(c, real, pw); })) ok.Add(Path.GetFileName(shown));
                                if (joined) Temp.Delete(Path.GetDirectoryName(real));
                }
                // Only archives whose test completed are listed.
                if (ok.Count > 0) await Ui.Info(this, Lang.T("Aucune erreur n'a été trouvée dans :\n\n{0}", string.Join("\n", ok)));
}

private async Task CmdView()
{
                var sel = Selected();
                // Without a selection, the focused item is opened.
                if (sel.Count == 0) { var f = Focused(); if (f != null) await Activate(f); return; }
                await Activate(sel[0]);
}

private async Task ViewEntry(Item it)
{
                string tmp = Temp.NewDir();
                var a = arc;
                var full = it.Full;
                int strip = Depth(inner);
                // Only this entry is extracted. With the current folder's levels removed, it lands
                // at "<tmp>/name".
                if (!await Ui.RunArc(this, Lang.T("Extraction de {0}", it.Name), arcShown, (c,pw) => Arc.Extract(c, a, tmp, new List<string>{full}, strip, pw, 0, false, false))) return;

                var path = Path.Combine(tmp, it.Name);
                try
                {
                                // Une archive imbriquée s'ouvre dans une nouvelle instance du programme
                                if (Formats.IsArchive(path)) Platform.StartSelf(new[]{path});
                                else Platform.OpenFile(path);
                }
                catch (Exception e) { await Ui.Error(this, e.Message); }
}

private async Task CmdDelete()
{
                var sel = Selected().Where(i => !i.Drive).ToList();
                if (sel.Count == 0) return;
                string what = sel.Count == 1 ? Lang.T("« {0} »", sel[0].Name) : Lang.T("{0} éléments", sel.Count);

                if (InArchive)
                {
                                if (!await CanModify() || !await Ui.Confirm(this, Lang.T("Supprimer {0} de l'archive ?", what))) return;
                                // Internal paths are turned into native paths within the unpacked
                                // tree.
                                var paths = sel.Select(i => i.Full.Replace('/', DirSep)).ToList();
                                await ModifyArchive(Lang.T("Suppression"), (d) =>
                                {
                                                foreach (string p in paths)
                                                {
                                                                string target = Path.Combine(d, p);
                                                                if (Directory.Exists(target)) Directory.Delete(target, true);
                                                                else if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
                                                }
                                });
                }
                else
                {
                                if (!await Ui.Confirm(this, Lang.T("Envoyer {0} à la Corbeille ?", what))) return;
                                await Ui.Recycle(this, sel.Select(i => i.Full).ToList());
                                ShowFs(FsDir);
                }
}

private async Task CmdRename()
{
                var sel = Selected().Where(i => !i.Drive).ToList();
                // Renaming works on exactly one item.
                if (sel.Count != 1) return;
                var it = sel[0];

                string n = await InputDialog.Ask(this, Lang.T("Renommer"), Lang.T("Nouveau nom :"), it.Name);
                if (string.IsNullOrEmpty(n) || n == it.Name) return;
                // Names with invalid characters or any slash are refused, so a rename can't move
                // the item into another folder.
                if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || n.Contains('/') || n.Contains('\\'))
                    { await Ui.Error(this, Lang.T("Nom de fichier invalide.")); return; }

                if (InArchive)
                {
                                if (!await CanModify()) return;
                                string src = it.Full.Replace('/', DirSep);
                                // The new name stays in the folder shown, and it is selected after
                                // the reload.
                                string dst = Path.Combine(inner.Replace('/', DirSep), n);
                                bool dir = it.Dir;
                                await ModifyArchive(Lang.T("Renommage"), (d) =>
                                {
                                                if (dir) Directory.Move(Path.Combine(d, src), Path.Combine(d, dst));
                                                else File.Move(Path.Combine(d, src), Path.Combine(d, dst));
                                }, n);
                }
                else
                {
                                try
                                {
                                                string target = Path.Combine(Path.GetDirectoryName(it.Full), n);
                                                if (it.Dir) Directory.Move(it.Full, target); else File.Move(it.Full, target);
                                                ShowFs(FsDir, n);
                                }
                                catch (Exception e) { await Ui.Error(this, e.Message); }
                }
}

private async Task CmdNewFolder()
{
                // There is nowhere to create a folder in the computer view.
                if (!InArchive && FsDir.Length == 0) return;
                string n = await InputDialog.Ask(this, Lang.T("Nouveau dossier"), Lang.T("Nom du dossier :"), Lang.T("Nouveau dossier"));
                if (string.IsNullOrEmpty(n)) return;

                if (InArchive)
                {
                                string dst = Path.Combine(inner.Replace('/', DirSep), n);
                                await ModifyArchive(Lang.T("Création du dossier"), (d) => Directory.CreateDirectory(Path.Combine(d, dst)), n);
                }
                else
                {
                                try { Directory.CreateDirectory(Path.Combine(FsDir, n)); ShowFs(FsDir, n); }
                                catch (Exception e) { await Ui.Error(this, e.Message); }
                }
}

/// <summary>
/// Returns the open archive, or the first selected archive on disk.
/// </summary>
private async Task<string> TargetArchive()
{
                if (InArchive) return arcShown;
                var a = SelectedArchives();
                if (a.Count == 0) { await Ui.Info(this, Lang.T("Sélectionne une archive.")); return null; }
                return a[0];
}

private async Task CmdComment()
{
                var target = await TargetArchive();
                if (target == null) return;
                string real = InArchive ? arc : target;
                if (Formats.Detect(target) != Fmt.Zip) { await Ui.Info(this, Lang.T("Les commentaires d'archive ne sont pris en charge que pour le format ZIP.")); return; }
                // For a joined set, CanModify is called only to show its refusal message.
                if (InArchive && arcReadOnly) { await CanModify(); return; }

                try
                {
                                var dlg = new TextDialog(Lang.T("Commentaire de l'archive - {0}", Path.GetFileName(target)), Arc.SafeComment(real), true);
                                if (!await dlg.ShowAsync(this)) return;
                                // The comment is written to the file actually read.
                                ZipInfo.WriteComment(real, dlg.Editor.Text);
                                await Ui.Info(this, Lang.T("Commentaire enregistré."));
                }
                catch (Exception e) { await Ui.Error(this, e.Message); }
}

private async Task CmdInfo()
{
                if (!InArchive)
                {
                                var sel = Selected();
                                var list = SelectedArchives();
                                if (list.Count == 0)
                                {
                                                if (sel.Count == 0) { await Ui.Info(this, Lang.T("Sélectionne un fichier, un dossier ou une archive.")); return; }
                                                long sz = 0; int nf = 0, nd = 0;
                                                foreach (var it in sel.Where(x => !x.Drive))
                                                                if (!it.Dir) { sz += Math.Max(0, it.Size); nf++; }
                                                                else { nd++; try { foreach (var f in new DirectoryInfo(it.Full).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })) { sz += f.Length; nf++; } } catch { } }
                                                await Ui.Info(this, Lang.T("Sélection : {0} élément(s)\nFichiers : {1}\nDossiers sélectionnés : {2}\nTaille totale : {3} ({4:N0} octets)", sel.Count, nf, nd, Arc.Size(sz), sz));
                                                return;
                                }
                                var shown = list[0]; List<Entry> l = null;
                                // A volume set is listed from a joined copy, removed once shown.
                                bool joined = shown.EndsWith(".001", StringComparison.OrdinalIgnoreCase);
                                string real = joined ? Path.Combine(Temp.NewDir(), Path.GetFileName(shown[..^4])) : shown;
                                bool read = await Ui.RunArc(this, Lang.T("Lecture"), shown, (c, pw) => { if (joined && !File.Exists(real)) Arc.Join(c, shown, real); l = Arc.List(c, real, pw); });
                                if (read) await ShowInfo(shown, real, l);
                                if (joined) Temp.Delete(Path.GetDirectoryName(real));
                                return;
                }
                await ShowInfo(arcShown, arc, Entries);
}

private async Task ShowInfo(string shown, string real, List<Entry> list)
{
                await new TextDialog(Lang.T("Informations sur l'archive"), InfoText(shown, real, list), false).ShowAsync(this);
}

/// <summary>
/// Builds aligned "label : value" lines for the info dialog. Each label is padded to the longest
/// label.
/// </summary>
private string InfoText(string shown, string real, List<Entry> list)
{
                var sb = new System.Text.StringBuilder();
                var f = new FileInfo(real);
                long full = list.Where(e => !e.IsDir).Sum(e => e.Size);
                long packed = list.Where(e => e.Packed >= 0).Sum(e => e.Packed);
                bool has = list.Any(e => e.Packed >= 0);
                Fmt fmt = Formats.Detect(real);

                var labels = new[] { Lang.T("Archive"), Lang.T("Emplacement"), Lang.T("Format"), Lang.T("Volumes"), Lang.T("Taille du fichier"),
                    Lang.T("Créée / modifiée"), Lang.T("Fichiers"), Lang.T("Dossiers"), Lang.T("Taille totale"), Lang.T("Taille compressée"), Lang.T("Taux"),
                    Lang.T("Fichiers chiffrés"), Lang.T("Méthodes"), Lang.T("Plus gros fichier") };
                int w = labels.Max(x => x.Length);
                void Line(int k, string value) => sb.AppendLine(labels[k].PadRight(w) + " : " + value);

                Line(0, Path.GetFileName(shown));
                Line(1, Path.GetDirectoryName(shown));
                Line(2, fmt == Fmt.Other ? Lang.T("{0} (lecture seule)", Path.GetExtension(real).TrimStart('.').ToUpperInvariant()) : Formats.Names[(int)fmt]);
                if (shown.EndsWith(".001", StringComparison.OrdinalIgnoreCase)) Line(3, Arc.Volumes(shown).Count.ToString());

                string Bytes(long b) => Lang.T("{0} ({1:N0} octets)", Arc.Size(b), b);
                Line(4, Bytes(f.Length));
                Line(5, f.CreationTime.ToString("g") + " / " + f.LastWriteTime.ToString("g"));

                sb.AppendLine();
                Line(6, list.Count(e => !e.IsDir).ToString());
                // Folders are the explicit folder entries plus the parent path of every entry
                // containing '/', counted once each.
                Line(7, list.Where(e => e.IsDir).Select(e => e.Path).Concat(list.Where(e => e.Path.Contains("/")).Select(e => e.Path[..e.Path.LastIndexOf('/')])).Distinct().Count().ToString());
                Line(8, Bytes(full));
                // The reference is the sum of packed sizes when any is known, otherwise the file's
                // length.
                long reference = has ? packed : f.Length;
                Line(9, Arc.Size(reference));
                // For example, 1000 bytes with a reference of 400 give "40.0 % (gain de 60.0 %)".
                // Adding 0.0 turns a rounded -0 into 0.
                if (full > 0) Line(10, Lang.T("{0:0.0} % (gain de {1:0.0} %)", 100.0 * reference / full, Math.Round(100 - 100.0 * reference / full, 1) + 0.0));

                int enc = list.Count(e => e.Encrypted);
                // With no encrypted entries, ZIP says "aucun", while other formats say "inconnu".
                Line(11, enc > 0 ? enc.ToString() : (fmt == Fmt.Zip ? Lang.T("aucun") : Lang.T("inconnu")));

                string[] methods = list.Where(e => e.Method.Length > 0).Select(e => e.Method).Distinct().ToArray();
                if (methods.Length > 0) Line(12, string.Join(", ", methods));

                if (list.Count > 0)
                {
                                var big = list.OrderByDescending(e => e.Size).First();
                                Line(13, big.Path + " (" + Arc.Size(big.Size) + ")");
                }

                // Commentaire d'archive : format ZIP uniquement
                if (fmt == Fmt.Zip)
                {
                                string comment = Arc.SafeComment(real);
                                sb.AppendLine();
                                sb.AppendLine(Lang.T("Commentaire :"));
                                sb.AppendLine(comment.Length > 0 ? comment : Lang.T("(aucun)"));
                }

                return sb.ToString();
}

/// <summary>
/// Extracts the whole archive to a temporary folder, then Ui.Produce builds the new archive from
/// its top items with the options from AddDialog. The temporary folder and any joined copy are
/// deleted afterwards.
/// </summary>
private async Task CmdConvert()
{
                var target = await TargetArchive();
                if (target == null) return;
                string real = InArchive ? arc : target;

                var dlg = new AddDialog(new List<string>{target}, true);
                if (!await dlg.ShowAsync(this)) return;
                var o = dlg.Options;
                // The output must differ from the source, which may be recycled afterwards.
                if (string.Equals(o.Path, target, Platform.PathCmp)) { await Ui.Error(this, Lang.T("Choisis un nom différent de l'archive d'origine.")); return; }

                string outp = null;
                bool joined = !InArchive && target.EndsWith(".001", StringComparison.OrdinalIgnoreCase);
                if (joined) real = Path.Combine(Temp.NewDir(), Path.GetFileName(target[..^4]));

                bool done = await Ui.RunArc(this, Lang.T("Conversion"), target, (c,pw) =>
                {
                                if (joined && !File.Exists(real)) Arc.Join(c, target, real);
                                var tmp = Temp.NewDir();
                                try
                                {
                                                c.Status = Lang.T("Extraction...");
                                                Arc.Extract(c, real, tmp, null, 0, pw, 0, false, false);
                                                outp = Ui.Produce(c, o, o.Path, Arc.TopItems(tmp));
                                }
                                finally { Temp.Delete(tmp); }
                });
                if (joined) Temp.Delete(Path.GetDirectoryName(real));
                if (!done) return;

                // When inside the archive, the view leaves it first so that it is closed before
                // the source is recycled; every volume of a set is recycled.
                if (o.DeleteAfter) { if (InArchive) ShowFs(FsDir); await Ui.Recycle(this, target.EndsWith(".001", StringComparison.OrdinalIgnoreCase) ? Arc.Volumes(target) : new List<string> { target }); }
                await Ui.Info(this, Lang.T("Conversion terminée :\n{0}", outp));
                if (!InArchive) ShowFs(FsDir, Path.GetFileName(outp));
}

private async Task CmdSfx()
{
                if (!InArchive)
                {
                                var archives = SelectedArchives();
                                var sel = Selected().Where(i => !i.Drive).Select(i => i.Full).ToList();
                                // If the selection is not made only of archives, the creation
                                // dialog is opened instead.
                                if (archives.Count == 0 || archives.Count != sel.Count)
                                {
                                                // Pas uniquement des archives : la fenêtre de création propose l'option SFX
                                                await Ui.Info(this, Lang.T("Coche « Créer une archive auto-extractible (SFX) » dans la fenêtre suivante."));
                                                if (await Ui.CreateArchives(this, sel)) ShowFs(FsDir);
                                                return;
                                }
                }
                var target = await TargetArchive();
                if (target == null) return;

                int pick = await Ui.Msg(this, Lang.T("Pour quel système veux-tu créer l'archive auto-extractible ?\n\nWindows : un fichier .exe à double-cliquer.\nMac et Linux : un script .sh (lancer « sh fichier.sh »)."), "question", Lang.T("Windows (.exe)"), Lang.T("Mac et Linux (.sh)"), Lang.T("Annuler"));
                if (pick != 0 && pick != 1) return;
                bool unix = pick == 1;
                if (!unix && !Sfx.WindowsAvailable) { await Ui.Error(this, Lang.T("Le module auto-extractible Windows est absent de cette version.")); return; }

                string real = InArchive ? arc : target;
                // The output goes next to the source, with the archive extensions stripped and the
                // suffix for the chosen system added.
                string outPath = Formats.StripExt(Formats.StripExt(target)) + Sfx.Ext(unix);

                // An existing output file is replaced only after confirmation.
                if (File.Exists(outPath) && !await Ui.Confirm(this, Lang.T("« {0} » existe déjà. Le remplacer ?", Path.GetFileName(outPath)))) return;

                bool joined = !InArchive && target.EndsWith(".001", StringComparison.OrdinalIgnoreCase);
                if (joined) real = Path.Combine(Temp.NewDir(), Path.GetFileName(target[..^4]));

                bool done = await Ui.RunArc(this, Lang.T("Création du SFX"), target, (c,pw) =>
                {
                                if (joined && !File.Exists(real)) Arc.Join(c, target, real);
                                var tmp = Temp.NewDir();
                                try
                                {
                                                var d = Path.Combine(tmp, "d");
                                                Arc.Extract(c, real, d, null, 0, pw, 0, false, false);
                                                Sfx.Build(c, outPath, unix, 6, new List<string>(), Arc.TopItems(d));
                                }
                                finally { Temp.Delete(tmp); }
                });
                if (joined) Temp.Delete(Path.GetDirectoryName(real));
                if (!done) return;

                await Ui.Info(this, Lang.T("Archive auto-extractible créée :\n{0}", outPath));
                if (!InArchive) ShowFs(FsDir, Path.GetFileName(outPath));
}

private async Task CmdRepair()
{
                var target = await TargetArchive();
                if (target == null) return;
                string real = InArchive ? arc : target;

                string baseName = Path.GetFileName(target.EndsWith(".001", StringComparison.OrdinalIgnoreCase) ? target[..^4] : target);
                // The output goes next to the source. For example, "data.rar" gives
                // "rebuilt.data.rar.zip", while a detected format keeps its own extension.
                string outp = Path.Combine(Path.GetDirectoryName(target), "rebuilt." + baseName + (Formats.Detect(baseName) == Fmt.Other ? ".zip" : ""));

                int found = 0;
                bool joined = !InArchive && target.EndsWith(".001", StringComparison.OrdinalIgnoreCase);
                if (joined) real = Path.Combine(Temp.NewDir(), baseName);

                bool done = await Ui.RunArc(this, Lang.T("Réparation"), target, (c,pw) => { if (joined && !File.Exists(real)) Arc.Join(c, target, real); found = Arc.Repair(c, real, pw, outp); });
                if (joined) Temp.Delete(Path.GetDirectoryName(real));
                if (!done) return;
                await Ui.Info(this, Lang.T("{0} fichier(s) récupéré(s).\nArchive reconstruite :\n{1}", found, outp));
                if (!InArchive) ShowFs(FsDir, Path.GetFileName(outp));
}

// ----- Découpage -----
private async Task CmdSplitFile()
{
                double mo;
                var files = await Ui.OpenFiles(this, Lang.T("Fichier à découper"), false, StartDir);
                if (files.Count == 0) return;
                string txt = await InputDialog.Ask(this, Lang.T("Découper en volumes"), Lang.T("Taille de chaque volume en Mo :"), "100");
                // A comma is accepted as the decimal mark. For example, "2,5" becomes 2.5 MB, or
                // 2,621,440 bytes. Zero, negative or unreadable sizes end the command.
                if (txt == null || !double.TryParse(txt.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out mo) || mo <= 0) return;

                string f = files[0];
                var err = await Ui.RunOp(this, Lang.T("Découpage"), c => Arc.Split(c, f, (long)(mo * 1024 * 1024), false));
                // Cancelling is silent, other errors are shown, and only success is reported.
                if (err != null && err is not OperationCanceledException) await Ui.Error(this, err.Message);
                else if (err == null) await Ui.Info(this, Lang.T("Découpage terminé ({0}.001, .002, ...).", f));
                if (!InArchive) ShowFs(FsDir);
}

private async Task CmdJoin()
{
                var files = await Ui.OpenFiles(this, Lang.T("Premier volume (.001)"), false, StartDir, new Avalonia.Platform.Storage.FilePickerFileType[] { new(Lang.T("Premier volume (*.001)")) { Patterns = new[] { "*.001" } } });
                if (files.Count == 0) return;
                string first = files[0];
                // The picker's filter can be bypassed, so the first volume is checked again here.
                if (!first.EndsWith(".001", StringComparison.OrdinalIgnoreCase)) { await Ui.Error(this, Lang.T("Choisis le premier volume (fichier se terminant par .001).")); return; }

                string dest = await Ui.SaveFile(this, Lang.T("Fichier assemblé"), Path.GetFileName(first[..^4]), Path.GetDirectoryName(first));
                if (dest == null) return;

                var err = await Ui.RunOp(this, Lang.T("Assemblage"), c => Arc.Join(c, first, dest));
                if (err != null && err is not OperationCanceledException) await Ui.Error(this, err.Message);
                else if (err == null) await Ui.Info(this, Lang.T("{0} volume(s) assemblé(s) dans :\n{1}", Arc.Volumes(first).Count, dest));
                if (!InArchive) ShowFs(FsDir);
}

// ----- Intégration menu contextuel -----
private async Task ShellIntegrationCmd(bool install)
{
                try { await Ui.Info(this, install ? ShellIntegration.Install() : ShellIntegration.Remove()); }
                catch (Exception e) { await Ui.Error(this, e.Message); }
}

// ----------------------------------------------------------------------
protected override void OnClosing(WindowClosingEventArgs e)
{
                Settings.SetBool("Max", WindowState == WindowState.Maximized);
                // The size is saved only in the normal state, so a maximized size never overwrites
                // it. The sidebar width is saved only when the sidebar is visible, because hiding
                // sets it to zero.
                if (WindowState == WindowState.Normal)
                {
                                Settings.Set("WinW", ((int)Width).ToString());
                                Settings.Set("WinH", ((int)Height).ToString());
                }
                if (sideHost.IsVisible) Settings.Set("Sidebar.W", ((int)sideCol.Width.Value).ToString());
                Settings.Set("LastDir", InArchive ? Path.GetDirectoryName(arcShown) : FsDir);
                base.OnClosing(e);
}

protected override void OnClosed(EventArgs e)
{
                // Stops the update loop, drops the theme subscription, and closes the archive,
                // which deletes any joined copy.
                autoStop.Cancel();
                Skin.Changed -= OnThemeChanged;
                CloseArchive();
                base.OnClosed(e);
}
private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);
/// <summary>
/// Set only inside GoHistory's try block and read by Record.
/// </summary>
private bool historyNav = false;       // précédent / suivant rejoue l'historique sans le modifier
}
}
