/*
 * Supplies the app's colour palette and its vector images. Init picks light or dark from
 * ForceMode, then the stored "Theme" setting, and for "system" the OS variant. It then writes
 * brushes under the Ap* keys and accent colours into the application resources. Controls bound
 * through Dyn follow those keys, so re-running Init recolours them. SetMode and the handler from
 * WatchSystem re-run Init and raise Changed. Tool tiles and folder, drive and file icons are drawn
 * from path data and cached in static dictionaries keyed by their inputs; TypeName and TypeColor
 * map a file extension to a label and a colour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;

namespace ArchivePro
{
    /// <summary>
    /// All state here is static and shared by every window; the caches only grow and are never
    /// cleared.
    /// </summary>
    public static class Skin
    {
        // ---- Styling d'ensemble : palette ARCHIVE PRO ----
        public static readonly Color Accent = C(79, 70, 229);
        public static readonly Color Accent2 = C(14, 165, 233);
        /// <summary>
        /// Only Init assigns this; the colour getters below read it on every call, so they reflect
        /// the mode chosen by the last Init.
        /// </summary>
        public static bool Dark;
        /// <summary>
        /// Mode reads this before the setting, so after SetMode stores a new value a non-null
        /// ForceMode still decides the mode.
        /// </summary>
        public static string ForceMode;  // null = réglage

        /// <summary>
        /// Raised by SetMode and by the system-theme handler after Init has run; a direct call to
        /// Init does not raise it.
        /// </summary>
        public static event Action Changed;

        static Color C(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

        /// <summary>
        /// Each getter returns a fresh Color for the current Dark value; a caller that keeps the
        /// value will not see a later switch unless it reads again or binds through Dyn.
        /// </summary>
        public static Color Bg { get => Dark ? C(24, 26, 46) : C(246, 247, 251); }
        public static Color Surface { get => Dark ? C(31, 34, 60) : C(255, 255, 255); }
        public static Color Sidebar { get => Dark ? C(27, 29, 52) : C(240, 242, 250); }
        public static Color Text { get => Dark ? C(234, 236, 252) : C(22, 24, 51); }
        public static Color Muted { get => Dark ? C(155, 160, 194) : C(98, 103, 135); }
        public static Color Line { get => Dark ? C(50, 54, 90) : C(222, 225, 238); }

        public static Color Hover { get => Dark ? C(46, 50, 94) : C(234, 236, 255); }
        public static Color Pressed { get => Dark ? C(62, 66, 128) : C(218, 222, 255); }
        public static Color Link { get => Dark ? C(129, 140, 248) : C(79, 70, 229); }

        /// <summary>
        /// Init tests only "dark" and "system", so any other value, such as "light", gives the
        /// light palette.
        /// </summary>
        public static string Mode => ForceMode ?? Settings.Get("Theme", "system");

        /// <summary>
        /// Returns false when there is no application, no platform settings, or the query throws,
        /// so an unknown OS theme counts as light.
        /// </summary>
        public static bool SystemDark()
        {
            try
            {
                var s = Application.Current?.PlatformSettings;
                return s != null && s.GetColorValues().ThemeVariant == Avalonia.Platform.PlatformThemeVariant.Dark;
            }
            catch { return false; }
        }

        public static void Init()
        {
            // For example, Mode "system" on a dark OS gives true, and Mode "dark" gives true
            // whatever the OS reports.
            Dark = Mode == "dark" || (Mode == "system" && SystemDark());

            var app = Application.Current;
            // Without an application Dark is still updated, but no resources are written.
            if (app == null) return;
            app.RequestedThemeVariant = Dark ? ThemeVariant.Dark : ThemeVariant.Light;

            // Each call stores new brush objects; bindings made by Dyn pick up the replacement,
            // but anything that captured the old brush keeps the old colour.
            var res = app.Resources;
            res["ApBg"] = new SolidColorBrush(Bg);
            res["ApSurface"] = new SolidColorBrush(Surface);
            res["ApSidebar"] = new SolidColorBrush(Sidebar);
            res["ApText"] = new SolidColorBrush(Text);
            res["ApMuted"] = new SolidColorBrush(Muted);
            res["ApLine"] = new SolidColorBrush(Line);
            res["ApHover"] = new SolidColorBrush(Hover);
            res["ApPressed"] = new SolidColorBrush(Pressed);
            res["ApLink"] = new SolidColorBrush(Link);
            res["ApAccent"] = new SolidColorBrush(Accent);
            // Horizontal gradient that runs from Accent at the left edge to Accent2 at the right
            // edge.
            res["ApAccentGrad"] = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Accent, 0), new GradientStop(Accent2, 1) }
            };
            // These keys take plain Color values rather than brushes, and they stay the same in
            // both modes, so the built-in controls keep one indigo accent scale.
            res["SystemAccentColor"] = Accent;
            res["SystemAccentColorDark1"] = C(67, 56, 202);
            res["SystemAccentColorDark2"] = C(55, 48, 163);
            res["SystemAccentColorDark3"] = C(49, 46, 129);
            res["SystemAccentColorLight1"] = C(99, 102, 241);
            res["SystemAccentColorLight2"] = C(129, 140, 248);
            res["SystemAccentColorLight3"] = C(165, 180, 252);
        }

        /// <summary>
        /// Order matters: the setting is saved first because Init reads it through Mode, and
        /// listeners are notified only after the new resources exist.
        /// </summary>
        public static void SetMode(string mode)
        {
            Settings.Set("Theme", mode);
            Init();
            Changed?.Invoke();
        }

        /// <summary>
        /// Each call subscribes one more handler, and the handler acts only while Mode is "system";
        /// a stored or forced light or dark mode ignores OS changes.
        /// </summary>
        public static void WatchSystem()
        {
            var ps = Application.Current?.PlatformSettings;
            if (ps == null) return;
            ps.ColorValuesChanged += (s, e) =>
            {
                if (Mode == "system") { Init(); Changed?.Invoke(); }
            };
        }

        // Lie une propriété de couleur d'un contrôle à une ressource du skin — elle suit ainsi
        // tout changement de jeu de couleurs.
        public static T Dyn<T>(this T c, Avalonia.AvaloniaProperty p, string key) where T : Control
        {
            // The resource observable emits again whenever the value under key changes, so the
            // property follows each Init without further code.
            c.Bind(p, c.GetResourceObservable(key));
            return c;
        }

        // ---- Logo ----
        static Bitmap logo;
        /// <summary>
        /// Loaded lazily from the embedded resource "logo.png". If the resource is missing or
        /// decoding throws, it returns null and tries again on the next access.
        /// </summary>
        public static Bitmap Logo
        {
            get
            {
                if (logo != null) return logo;
                // The using block disposes the stream after the Bitmap is built; a null stream
                // simply leaves logo null.
                try { using (var s = typeof(Skin).Assembly.GetManifestResourceStream("logo.png")) if (s != null) logo = new Bitmap(s); }
                catch { }
                return logo;
            }
        }
        /// <summary>
        /// Every access re-encodes the bitmap and builds a new WindowIcon; it returns null when
        /// there is no logo.
        /// </summary>
        public static WindowIcon Icon
        {
            get
            {
                var b = Logo;
                if (b == null) return null;
                var ms = new MemoryStream();
                b.Save(ms);
                // Rewinds after Save, which leaves the position at the end, so WindowIcon reads
                // the image from its first byte.
                ms.Position = 0;
                return new WindowIcon(ms);
            }
        }

        // ---- Contrôles vectoriels (outil, badge) ----
        static Geometry Parse(string d) => StreamGeometry.Parse(d);

        static readonly Dictionary<string, IImage> tiles = new();
        /// <summary>
        /// Draws a 34×34 rounded square filled with a gradient from a lightened col to col, with
        /// the glyph stroked in white on top. With badge set, it adds a red dot at the top-right.
        /// The result is cached per glyph, colour and badge combination.
        /// </summary>
        public static IImage Tile(string glyph, Color col, bool badge = false)
        {
            // Concatenates the path text, the colour's string form and the bool, so the same glyph
            // in two colours gets two entries.
            var key = glyph + col + badge;
            if (tiles.TryGetValue(key, out var v)) return v;

            var g = new DrawingGroup();
            // Moves each channel 35% of the way toward 255 and truncates; for example R=79 gives
            // 79+176×0.35=140.6, which becomes 140.
            var light = Color.FromRgb((byte)(col.R + (255 - col.R) * 0.35), (byte)(col.G + (255 - col.G) * 0.35), (byte)(col.B + (255 - col.B) * 0.35));
            g.Children.Add(new GeometryDrawing { Geometry = new RectangleGeometry(new Rect(0, 0, 34, 34), 9, 9),
                Brush = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0.6, 1, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(light, 0), new GradientStop(col, 1) } } });
            g.Children.Add(new DrawingGroup { Children = { new GeometryDrawing { Geometry = Parse(glyph),
                Pen = new Pen(Brushes.White, 2.2, null, PenLineCap.Round, PenLineJoin.Round) } },
                Transform = new MatrixTransform(Matrix.CreateScale(0.75, 0.75) * Matrix.CreateTranslation(8, 8)) });
            if (badge)
            {
                // A 12-unit white circle at the top-right corner, with a 9-unit red circle inset
                // by 1.5, which leaves a white ring.
                g.Children.Add(new GeometryDrawing { Geometry = new EllipseGeometry(new Rect(22, 0, 12, 12)), Brush = Brushes.White });
                g.Children.Add(new GeometryDrawing { Geometry = new EllipseGeometry(new Rect(23.5, 1.5, 9, 9)), Brush = new SolidColorBrush(C(239, 68, 68)) });
            }
            return tiles[key] = new DrawingImage(g);
        }

        // ---- Glyphes d'interface (Path, ~24×24) ----
        public static Control Glyph(string d, double size = 18, string colorKey = "ApText")
        {
            // Glyphs are drawn as strokes only; Stretch.Uniform scales the 24-unit path to size,
            // and the stroke follows colorKey through Dyn, so it changes with the theme.
            var p = new Avalonia.Controls.Shapes.Path { Data = Parse(d), Width = size, Height = size, Stretch = Stretch.Uniform,
                StrokeThickness = 2, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            p.Dyn(Avalonia.Controls.Shapes.Shape.StrokeProperty, colorKey);
            return p;
        }
        /// <summary>
        /// SVG-style path data in a 24×24 space, drawn as stroked outlines, usable with Glyph and
        /// Tile.
        /// </summary>
        public static class Glyphs
        {
            public const string Add = "M12,5 V19 M5,12 H19";
            public const string Extract = "M3,7 H9 L11,9 H21 V19 H3 Z M12,12 V17 M10,15 L12,17 L14,15";
            public const string Check = "M5,12.5 L9.5,17 L19,7.5";
            public const string Eye = "M2,12 C4.5,7.5 8,5 12,5 C16,5 19.5,7.5 22,12 C19.5,16.5 16,19 12,19 C8,19 4.5,16.5 2,12 Z M9,12 A3,3 0 1 0 15,12 A3,3 0 1 0 9,12 Z";
            public const string Delete = "M6,6 L18,18 M18,6 L6,18";
            public const string Search = "M4,11 A7,7 0 1 0 18,11 A7,7 0 1 0 4,11 Z M16,16 L21,21";
            public const string Info = "M3,12 A9,9 0 1 0 21,12 A9,9 0 1 0 3,12 Z M12,11 V17 M12,7.5 V8";
            public const string Wrench = "M14.7,6.3 A4,4 0 0 0 9.3,11.7 L3,18 L6,21 L12.3,14.7 A4,4 0 0 0 17.7,9.3 L15.2,11.8 L12.8,11.2 L12.2,8.8 Z";
            public const string Comment = "M4,5 H20 V16 H9 L4,20 Z";
            public const string Sfx = "M4,4 H20 V16 H4 Z M8,20 H16 M12,16 V20 M9,10 L11,12 L15,8";
            public const string Convert = "M4,12 A8,8 0 0 1 18,6.7 L20,9 M20,4 V9 H15 M20,12 A8,8 0 0 1 6,17.3 L4,15 M4,20 V15 H9";
            public const string Download = "M12,3 V15 M7,10 L12,15 L17,10 M4,19 H20";
            public const string Moon = "M20,14.5 A8,8 0 1 1 9.5,4 A6.5,6.5 0 0 0 20,14.5 Z";
            public const string Sun = "M8,12 A4,4 0 1 0 16,12 A4,4 0 1 0 8,12 Z M12,2 V4 M12,20 V22 M4.9,4.9 L6.3,6.3 M17.7,17.7 L19.1,19.1 M2,12 H4 M20,12 H22 M4.9,19.1 L6.3,17.7 M17.7,6.3 L19.1,4.9";
            public const string Grid = "M4,4 H11 V11 H4 Z M13,4 H20 V11 H13 Z M4,13 H11 V20 H4 Z M13,13 H20 V20 H13 Z";
            public const string Back = "M15,5 L8,12 L15,19";
            public const string Forward = "M9,5 L16,12 L9,19";
            public const string Up = "M12,19 V5 M6,11 L12,5 L18,11";
            public const string Refresh = "M20,11 A8,8 0 1 0 17.7,17 M20,4 V11 H13";
            public const string Lock = "M5,11 H19 V21 H5 Z M8,11 V7 A4,4 0 0 1 16,7 V11";
        }

        // ---- Illustrations de fichiers (24×24) ----
        static DrawingGroup Frame()
        {
            var g = new DrawingGroup();
            // This transparent 24×24 square fixes the drawing bounds, so each icon measures 24×24
            // even when its shapes cover less.
            g.Children.Add(new GeometryDrawing { Geometry = new RectangleGeometry(new Rect(0, 0, 24, 24)), Brush = Brushes.Transparent });
            return g;
        }
        /// <summary>
        /// The stroke is optional; when given, it is drawn 0.8 units wide around the fill.
        /// </summary>
        static void Fill(DrawingGroup g, string d, Color c, Color? stroke = null)
            => g.Children.Add(new GeometryDrawing { Geometry = Parse(d), Brush = new SolidColorBrush(c),
                Pen = stroke == null ? null : new Pen(new SolidColorBrush(stroke.Value), 0.8) });

        /// <summary>
        /// A single cache holds every icon; the "&lt;…&gt;" keys and the "f:" prefix keep folder,
        /// drive and file entries apart.
        /// </summary>
        static readonly Dictionary<string, IImage> icons = new();
        public static IImage FolderIcon(bool up = false)
        {
            var key = up ? "<up>" : "<dir>";
            if (icons.TryGetValue(key, out var v)) return v;
            var g = Frame();
            // The darker back shape with its tab comes first; the lighter front panel added next
            // covers its lower part.
            Fill(g, "M2,6.5 C2,5.1 3.1,4 4.5,4 H9.6 L11.6,6 H19.5 C20.9,6 22,7.1 22,8.5 V17.5 C22,18.9 20.9,20 19.5,20 H4.5 C3.1,20 2,18.9 2,17.5 Z", C(232, 168, 44));
            Fill(g, "M2,9 C2,8.4 2.4,8 3,8 H21 C21.6,8 22,8.4 22,9 V17.5 C22,18.9 20.9,20 19.5,20 H4.5 C3.1,20 2,18.9 2,17.5 Z", C(255, 200, 82));
            // The up variant adds a white arrow on the front panel; it gets its own cache key, so
            // both variants coexist.
            if (up) g.Children.Add(new GeometryDrawing { Geometry = Parse("M12,18 V11 M9,14 L12,11 L15,14"),
                Pen = new Pen(Brushes.White, 1.8, null, PenLineCap.Round, PenLineJoin.Round) });
            return icons[key] = new DrawingImage(g);
        }
        public static IImage DriveIcon()
        {
            if (icons.TryGetValue("<drive>", out var v)) return v;
            var g = Frame();
            Fill(g, "M3,13 L5.6,6 C5.9,5.1 6.7,4.5 7.6,4.5 H16.4 C17.3,4.5 18.1,5.1 18.4,6 L21,13 Z", C(148, 163, 184));
            Fill(g, "M3,13 H21 V17.5 C21,18.6 20.1,19.5 19,19.5 H5 C3.9,19.5 3,18.6 3,17.5 Z", C(100, 116, 139));
            // The small green dot on the lower right of the drive body.
            g.Children.Add(new GeometryDrawing { Geometry = new EllipseGeometry(new Rect(16.2, 15, 2.2, 2.2)), Brush = new SolidColorBrush(C(74, 222, 128)) });
            return icons["<drive>"] = new DrawingImage(g);
        }

        /// <summary>
        /// Expects a lowercase extension without its dot; FileIcon normalises before calling, other
        /// callers must do the same. An unlisted extension gets Accent if it is in ArchiveExt and
        /// grey otherwise.
        /// </summary>
        public static Color TypeColor(string ext)
        {
            switch (ext)
            {
                case "jpg": case "jpeg": case "png": case "gif": case "bmp": case "webp": case "svg": case "ico": case "tif": case "tiff": case "heic": return C(219, 39, 119);
                case "mp3": case "wav": case "flac": case "ogg": case "m4a": case "aac": case "wma": case "opus": return C(147, 51, 234);
                case "mp4": case "mkv": case "avi": case "mov": case "wmv": case "webm": case "m4v": return C(225, 29, 72);
                case "pdf": return C(220, 38, 38);
                case "doc": case "docx": case "odt": case "rtf": return C(37, 99, 235);
                case "xls": case "xlsx": case "ods": case "csv": return C(22, 163, 74);
                case "ppt": case "pptx": case "odp": return C(234, 88, 12);
                case "cs": case "js": case "ts": case "py": case "java": case "c": case "cpp": case "h": case "html": case "htm": case "css": case "json": case "xml": case "sh": case "ps1": case "bat": case "go": case "rs": return C(8, 145, 178);
                case "exe": case "msi": case "dll": case "app": case "appimage": return C(71, 85, 105);
                case "txt": case "md": case "log": case "ini": case "cfg": return C(100, 116, 139);
                default:
                    return ArchiveExt.Contains(ext) ? Accent : C(148, 163, 184);
            }
        }

        /// <summary>
        /// Also used by FileIcon to add stripes and by TypeName to choose the archive label.
        /// </summary>
        static readonly HashSet<string> ArchiveExt = new HashSet<string> { "zip", "7z", "rar", "tar", "gz", "tgz", "bz2", "tbz2", "xz", "txz", "zst", "tzst", "lzma", "cab", "iso", "jar", "apk", "cpio", "lzh", "lha", "xar", "001", "deb", "rpm", "dmg" };

        public static IImage FileIcon(string ext)
        {
            // A null extension becomes "", and ".ZIP" becomes "zip", so differently written forms
            // of one extension share a cache entry.
            ext = (ext ?? "").TrimStart('.').ToLowerInvariant();
            if (icons.TryGetValue("f:" + ext, out var v)) return v;
            var g = Frame();
            Fill(g, "M6,2 H14 L20,8 V20 C20,21.1 19.1,22 18,22 H6 C4.9,22 4,21.1 4,20 V4 C4,2.9 4.9,2 6,2 Z", C(255, 255, 255), C(176, 183, 208));
            Fill(g, "M14,2 V6.5 C14,7.3 14.7,8 15.5,8 H20 Z", C(222, 226, 240));
            var col = TypeColor(ext);
            // Three small stripes in the archive colour near the top of the page, only for archive
            // extensions.
            if (ArchiveExt.Contains(ext))
                for (int i = 0; i < 3; i++) g.Children.Add(new GeometryDrawing { Geometry = new RectangleGeometry(new Rect(9.5, 3 + i * 2.6, 2.4, 1.6)), Brush = new SolidColorBrush(col) });
            // The label keeps at most four characters, so "appimage" shows "APPI"; three or fewer
            // characters get the larger 5.6 size and four get 4.6.
            string txt = ext.Length > 4 ? ext.Substring(0, 4) : ext;
            // An empty extension gives a blank page with no label, cached under "f:".
            if (txt.Length > 0)
            {
                g.Children.Add(new GeometryDrawing { Geometry = new RectangleGeometry(new Rect(1.5, 12, 17, 7.5), 1.6, 1.6), Brush = new SolidColorBrush(col) });
                double size = txt.Length <= 3 ? 5.6 : 4.6;
                var ft = new FormattedText(txt.ToUpperInvariant(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal), size, Brushes.White);
                // Centres the text on (10, 15.75), the middle of the label rectangle that spans x
                // 1.5 to 18.5 and y 12 to 19.5.
                var geo = ft.BuildGeometry(new Point(10 - ft.Width / 2, 15.75 - ft.Height / 2));
                // No text is added when no geometry was built.
                if (geo != null) g.Children.Add(new GeometryDrawing { Geometry = geo, Brush = Brushes.White });
            }
            return icons["f:" + ext] = new DrawingImage(g);
        }

        public static string TypeName(string name, bool dir)
        {
            // A directory gets the folder label whatever its name.
            if (dir) return Lang.T("Dossier");
            // Path.GetExtension keeps only the part after the last dot, so "a.tar.gz" gives "gz"
            // and the archive label.
            string e = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
            // A name with no extension, such as "Makefile", gets the plain file label.
            if (e.Length == 0) return Lang.T("Fichier");
            switch (e)
            {
                case "txt": return Lang.T("Document texte");
                case "pdf": return Lang.T("Document PDF");
                case "doc": case "docx": return Lang.T("Document Word");
                case "odt": return Lang.T("Document texte OpenDocument");
                case "xls": case "xlsx": return Lang.T("Feuille de calcul Excel");
                case "ods": return Lang.T("Feuille de calcul OpenDocument");
                case "csv": return Lang.T("Fichier CSV");
                case "ppt": case "pptx": return Lang.T("Présentation PowerPoint");
                case "jpg": case "jpeg": return Lang.T("Image JPEG");
                case "png": return Lang.T("Image PNG");
                case "gif": return Lang.T("Image GIF");
                case "webp": return Lang.T("Image WebP");
                case "svg": return Lang.T("Image SVG");
                case "mp3": return Lang.T("Audio MP3");
                case "wav": return Lang.T("Audio WAV");
                case "flac": return Lang.T("Audio FLAC");
                case "mp4": return Lang.T("Vidéo MP4");
                case "mkv": return Lang.T("Vidéo MKV");
                case "mov": return Lang.T("Vidéo QuickTime");
                case "exe": return Lang.T("Application");
                case "msi": return Lang.T("Paquet d'installation Windows");
                case "dll": return Lang.T("Bibliothèque");
                case "htm": case "html": return Lang.T("Page web");
                case "md": return Lang.T("Document Markdown");
                case "json": return Lang.T("Fichier JSON");
                case "xml": return Lang.T("Fichier XML");
                case "sh": return Lang.T("Script shell");
                case "iso": return Lang.T("Image disque ISO");
                case "dmg": return Lang.T("Image disque macOS");
                default:
                    // For example "x.7z" passes "7Z" into the archive label, and "x.abc" passes
                    // "ABC" into the generic file label.
                    return ArchiveExt.Contains(e) ? Lang.T("Archive {0}", e.ToUpperInvariant()) : Lang.T("Fichier {0}", e.ToUpperInvariant());
            }
        }
    }
}
