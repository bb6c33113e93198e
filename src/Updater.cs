/*
 * Checks a remote version.json for a newer release and installs it over the running copy. Parse
 * reads the version, localized notes and this platform's package entry, and resolves relative
 * package URLs against Site. Apply blocks on a streamed download into a temp folder, checks the
 * SHA-256 digest when one is published, then picks the Windows, app-bundle or folder installer.
 * Each installer renames the old files aside instead of deleting them. CleanupOld removes those
 * leftovers on the next start, and Restart launches the new copy. CheckQuietAsync shares one
 * client and the last ETag across background polls.
 */
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace ArchivePro;

// Mise à jour automatique : version.json sur le site → comparaison → téléchargement (empreinte SHA-256)
// → remplacement de l'installation en place (exécutable Windows, bundle .app ou dossier).

public static class Updater
{
    public static readonly string Site = Environment.GetEnvironmentVariable("ARCHIVEPRO_UPDATE_SITE")
        ?? "https://updates.example/";

    // Forçage de la clé de plateforme (tests).
    public static string? KeyOverride;

    /// <summary>
    /// Polling period in seconds taken from ARCHIVEPRO_UPDATE_INTERVAL; 0 means the normal
    /// randomized schedule applies.
    /// </summary>
    private static readonly int TestInterval;
    static Updater()
    {
        int s;
        // Only a positive integer is accepted, so "30" gives 30 while "0", "-5" or a missing
        // variable all give 0.
        TestInterval = int.TryParse(Environment.GetEnvironmentVariable("ARCHIVEPRO_UPDATE_INTERVAL"), out s) && s > 0 ? s : 0;
    }

    public static System.Version Current => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
    public static string CurrentText => $"{Current.Major}.{Current.Minor}.{Current.Build}";

    // Clé du bloc de fichiers dans version.json. KeyOverride permet de forcer une plateforme (tests).
    public static string PlatformKey => KeyOverride ?? (Platform.Win ? "windows-" : Platform.Mac ? "mac-" : "linux-")
        + (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64");

    /// <summary>
    /// The 30-minute timeout also bounds the whole package download, because Download builds its
    /// client here.
    /// </summary>
    private static HttpClient Client()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"ArchivePro/{CurrentText} ({PlatformKey})");
        return c;
    }

    public static async Task<UpdateInfo> FetchAsync()
    {
        using var h = Client();
        // The changing ticks query string makes each manual check bypass intermediate caches.
        var json = await h.GetStringAsync(Site + "version.json?t=" + DateTime.UtcNow.Ticks);
        return Parse(json);
    }

    /// <summary>
    /// "version" is required: GetProperty throws if it is missing, and the Version constructor
    /// throws if it is malformed.
    /// </summary>
    public static UpdateInfo Parse(string json)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var r = doc.RootElement;
        var i = new UpdateInfo { Version = new System.Version(r.GetProperty("version").GetString()!) };
        if (r.TryGetProperty("notes", out var n)) i.Notes = n.GetString() ?? "";
        // Notes dans la langue de l'application quand le flux les fournit ; sinon repli sur "notes" au-dessus.
        if (r.TryGetProperty("notes_i18n", out var ni) && ni.ValueKind == System.Text.Json.JsonValueKind.Object
            && ni.TryGetProperty(Lang.Current, out var nl) && !string.IsNullOrEmpty(nl.GetString()))
            i.Notes = nl.GetString()!;
        if (r.TryGetProperty("date", out var d)) i.Date = d.GetString() ?? "";
        // Un bloc par plateforme + clé racine du fichier Windows.
        if (r.TryGetProperty("files", out var files) && files.TryGetProperty(PlatformKey, out var f))
        {
            // An entry under files whose key equals PlatformKey (for example "windows-x64") takes
            // priority over the root-level url.
            i.Url = f.GetProperty("url").GetString();
            if (f.TryGetProperty("sha256", out var h)) i.Sha256 = h.GetString() ?? "";
            if (f.TryGetProperty("size", out var s) && s.TryGetInt64(out var sz)) i.Size = sz;
        }
        else if (Platform.Win && r.TryGetProperty("url", out var u))
        {
            // On Windows, a feed without a matching files entry can still supply the package
            // through root-level url and sha256 keys.
            i.Url = u.GetString();
            if (r.TryGetProperty("sha256", out var h)) i.Sha256 = h.GetString() ?? "";
        }
        // A relative value such as "pkg/setup.zip" is combined with Site, so the feed can move
        // without changing its entries.
        if (i.Url != null && !i.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            i.Url = new Uri(new Uri(Site), i.Url).ToString();
        return i;
    }

    // Version publiée plus récente que la version en cours (numéro de révision ignoré).
    public static bool IsNewer(UpdateInfo i) => i.Version > new System.Version(
        Current.Major, Current.Minor, Math.Max(0, Current.Build));

    /// <summary>
    /// Automatic checks are on unless the setting was explicitly stored as false.
    /// </summary>
    public static bool AutoEnabled => Settings.GetBool("AutoUpdate", true);

    // Délai avant le tout premier essai : court en mode test, sinon aléatoire entre 1 et 15 secondes
    public static TimeSpan FirstDelay(Random rnd)
        => TimeSpan.FromMilliseconds(TestInterval > 0 ? 500 : rnd.Next(1000, 15000));

    // Délai du prochain essai : 5 minutes + jusqu'à 30 secondes aléatoires
    public static TimeSpan NextDelay(Random rnd)
        => TestInterval > 0 ? TimeSpan.FromSeconds(TestInterval)
        : TimeSpan.FromMinutes(5) + TimeSpan.FromMilliseconds(rnd.Next(0, 30000));

    /// <summary>
    /// Created on the first quiet check and reused by every later one, so the ETag and connections
    /// persist across polls.
    /// </summary>
    private static HttpClient? quietClient;
    // Dernier ETag HTTP reçu pour version.json
    private static string? lastEtag;
    public static async Task<UpdateInfo?> CheckQuietAsync(string? site = null)
    {
        try
        {
            if (quietClient == null)
            {
                quietClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                quietClient.DefaultRequestHeaders.UserAgent.ParseAdd($"ArchivePro/{CurrentText} ({PlatformKey})");
            }

            // Unlike FetchAsync, no cache-busting query is added here, because the conditional
            // request handles freshness.
            using var req = new HttpRequestMessage(HttpMethod.Get, (site ?? Site) + "version.json");

            // Requête conditionnelle : le serveur ne renvoie pas version.json s'il n'a pas changé.
            if (lastEtag != null)
                req.Headers.TryAddWithoutValidation("If-None-Match", lastEtag);

            using var resp = await quietClient.SendAsync(req);
            // A 304 Not Modified response is not a success code, so an unchanged feed also yields
            // null, just like an error.
            if (!resp.IsSuccessStatusCode) return null;
            // The ETag is stored only after parsing succeeds; a response without one resets
            // lastEtag to null, so the next request is unconditional.
            var info = Parse(await resp.Content.ReadAsStringAsync());

            // Mémoriser le nouvel ETag pour les requêtes suivantes
            lastEtag = resp.Headers.ETag?.ToString();
            return info;
        }
        catch { return null; }
    }
    /// <summary>
    /// Clearing the ETag forces the next quiet check to download and parse the full feed again.
    /// </summary>
    public static void ForgetEtagForTests() => lastEtag = null;

    // Restes du remplacement d'exécutable : à effacer au démarrage suivant
    public static void CleanupOld()
    {
        try
        {
            // Each branch mirrors one installer: exe.old from InstallWindows, hidden sibling
            // folders from InstallMacApp, and *.old files anywhere under the program folder from
            // InstallFolder.
            var exe = Platform.ExePath;
            if (Platform.Win) { if (File.Exists(exe + ".old")) File.Delete(exe + ".old"); return; }
            var app = Platform.AppBundle;
            if (app != null)
            {
                // Restes du renommage d'un .app : son ancienne version (.ArchivePro-ancien-*) ou un téléchargement
                // interrompu (.ArchivePro-maj-*, à côté de l'app, voir InstallMacApp).
                var parent = Path.GetDirectoryName(app)!;
                foreach (var d in Directory.GetDirectories(parent, ".ArchivePro-ancien-*"))
                    try { Directory.Delete(d, true); } catch { }
                foreach (var d in Directory.GetDirectories(parent, ".ArchivePro-maj-*"))
                    try { Directory.Delete(d, true); } catch { }
                return;
            }
            // Format dossier : .old laissés par InstallFolder
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(exe)!, "*.old", SearchOption.AllDirectories))
                try { File.Delete(f); } catch { }
        }
        catch { }
    }
    // Charge toutes les assemblées référencées avant que leurs fichiers ne soient remplacés
    static void LoadEverything()
    {
        // Assemblies are keyed by simple name, so shared dependencies and reference cycles are
        // loaded and walked only once.
        var seen = new HashSet<string>();
        void Walk(System.Reflection.Assembly a)
        {
            // Assemblies that fail to load are skipped, so one missing optional dependency does
            // not stop the walk.
            foreach (var r in a.GetReferencedAssemblies())
                if (seen.Add(r.Name!))
                    try { Walk(System.Reflection.Assembly.Load(r)); } catch { }
        }
        Walk(System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Updater).Assembly);
    }

    /// <summary>
    /// exe, appBundle and kind override the detected install layout; when left null they come from
    /// Platform. The temp folder is deleted in every case, whether the install succeeds or fails.
    /// </summary>
    public static void Apply(OpCtx c, UpdateInfo info, string? exe = null, string? appBundle = null,
        string? kind = null)
    {
        if (string.IsNullOrEmpty(info.Url))
            throw new Exception(Lang.T("Aucun paquet n'est encore publié pour ce système ({0}).", PlatformKey));
        // Runs before anything is downloaded or replaced, so every referenced assembly is already
        // in memory when the installers rename files on disk.
        LoadEverything();
        var tmp = Temp.NewDir();
        try
        {
            var file = Path.Combine(tmp, Path.GetFileName(new Uri(info.Url).LocalPath));
            c.Status = Lang.T("Téléchargement...");
            // Blocks the calling thread until the streamed download finishes.
            Download(c, info.Url, file).GetAwaiter().GetResult();
            c.Log(Lang.T("Téléchargé : {0}", Arc.Size(new FileInfo(file).Length)));
            if (info.Sha256.Length > 0)
            {
                c.Status = Lang.T("Vérification de l'intégrité...");
                using var fs = File.OpenRead(file);
                // Convert.ToHexString yields uppercase hex, so the comparison ignores case and
                // trims spaces from the published value.
                var h = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
                if (!h.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new Exception(Lang.T("Le fichier téléchargé est corrompu (empreinte SHA-256 différente). La mise à jour est annulée."));
                c.Log(Lang.T("Empreinte SHA-256 vérifiée."));
            }
            c.Status = Lang.T("Installation...");
            c.Progress = -1;
            exe ??= Platform.ExePath;
            appBundle ??= Platform.AppBundle;
            // Windows always uses the zip installer; elsewhere a detected .app bundle selects the
            // bundle swap, and anything else is treated as a plain folder install.
            kind ??= Platform.Win ? "windows" : (appBundle != null ? "mac" : "dossier");
            if (kind == "windows") InstallWindows(c, file, tmp, exe);
            else if (kind == "mac") InstallMacApp(c, file, appBundle!);
            else InstallFolder(c, file, tmp, exe);
            c.Log(Lang.T("Nouvelle version installée."));
        }
        finally { Temp.Delete(tmp); }
    }

    // Téléchargement en flux, avec progression et possibilité d'annulation
    private static async Task Download(OpCtx c, string url, string file)
    {
        using var h = Client();
        // ResponseHeadersRead returns as soon as the headers arrive, so the body streams to disk
        // in 64 KiB chunks instead of being buffered in memory.
        using var resp = await h.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? -1L;
        using var s = await resp.Content.ReadAsStreamAsync();
        using var o = File.Create(file);
        var buf = new byte[65536];
        long got = 0; int n;
        while ((n = await s.ReadAsync(buf)) > 0)
        {
            // c.Check() runs before each chunk is written, so a cancellation stops the download
            // between chunks.
            c.Check(); o.Write(buf, 0, n); got += n;
            // Si le téléchargement ne connaît pas sa taille, indique uniquement le total téléchargé, pas le %
            if (total > 0) { c.Progress = (double)got / total; c.Status = Lang.T("Téléchargement... {0} % ({1} / {2})", got * 100 / total, Arc.Size(got), Arc.Size(total)); }
            else c.Status = Lang.T("Téléchargement... {0}", Arc.Size(got));
        }
    }

    // Renommer l'exécutable en marche est permis sous Windows ; l'ancienne version est effacée au démarrage
    // de la suivante (CleanupOld).
    private static void InstallWindows(OpCtx c, string zip, string tmp, string exe)
    {
        // Only ArchivePro.exe from the zip is installed; any other files in the archive stay in
        // the temp folder and are deleted with it.
        var x = Path.Combine(tmp, "x");
        System.IO.Compression.ZipFile.ExtractToDirectory(zip, x);
        // Searched recursively, so the zip may wrap the executable in a top-level folder.
        var newExe = Directory.GetFiles(x, "ArchivePro.exe", SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new Exception(Lang.T("{0} est introuvable dans la mise à jour.", "ArchivePro.exe"));
        var old = exe + ".old";
        if (File.Exists(old)) File.Delete(old);           // reste d'une mise à jour précédente
        File.Move(exe, old);                              // renommer OK alors qu'on est en marche
        try { File.Copy(newExe, exe); }
        catch { File.Move(old, exe); throw; }             // remettre l'ancienne en place si échec
    }

    // Extrait un .tar.gz dans dir, en écrasant les fichiers existants.
    private static void ExtractTarGz(string file, string dir)
    {
        Directory.CreateDirectory(dir);
        using var fs = File.OpenRead(file);
        using var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress);
        // The final true overwrites files that already exist in the target folder.
        System.Formats.Tar.TarFile.ExtractToDirectory(gz, dir, true);
    }

    // Remplace le bundle .app par renommages dans son dossier parent ; l'ancien est effacé au démarrage
    // suivant (CleanupOld).
    private static void InstallMacApp(OpCtx c, string pkg, string app)
    {
        var parent = Path.GetDirectoryName(app)!;
        // The staging folder sits next to the app so the final Directory.Move stays on the same
        // volume; the 8 hex characters from a new GUID keep concurrent attempts apart.
        var stage = Path.Combine(parent, ".ArchivePro-maj-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            ExtractTarGz(pkg, stage);
            var newApp = Directory.GetDirectories(stage, "*.app", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new Exception(Lang.T("{0} est introuvable dans la mise à jour.", "ArchivePro.app"));
            // Ticks make each kept-aside bundle name unique, so a leftover that CleanupOld could
            // not delete never blocks the next update.
            var old = Path.Combine(parent, ".ArchivePro-ancien-" + DateTime.Now.Ticks);
            Directory.Move(app, old);                     // renommage sur le même volume
            try { Directory.Move(newApp, app); }          // nouvelle version en place
            catch { Directory.Move(old, app); throw; }    // remettre l'ancienne si échec
        }
        finally { try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { } }
    }

    // Remplace les fichiers un à un (chemin relatif)
    private static void InstallFolder(OpCtx c, string pkg, string tmp, string exe)
    {
        var dir = Path.GetDirectoryName(exe)!;
        var x = Path.Combine(tmp, "x");
        ExtractTarGz(pkg, x);
        // Le paquet a la même structure dossier/fichier que l'installation
        var newExe = Directory.GetFiles(x, "ArchivePro", SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new Exception(Lang.T("{0} est introuvable dans la mise à jour.", "ArchivePro"));
        // The folder holding the new executable is the package root; files outside it are ignored,
        // and each copied file keeps its path relative to that root.
        var root = Path.GetDirectoryName(newExe)!;
        foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(root, f);
            var dst = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // The current file is renamed to .old, replacing any earlier .old, so an in-use binary
            // can still be replaced; CleanupOld deletes these on the next start.
            if (File.Exists(dst)) File.Move(dst, dst + ".old", true);
            File.Copy(f, dst, true);
            // Reprendre les droits du fichier extrait afin que les outils livrés restent exécutables
            if (!OperatingSystem.IsWindows()) try { File.SetUnixFileMode(dst, File.GetUnixFileMode(f)); } catch { }
        }
    }

    // Relance l'application : via open -n pour un .app, sinon l'exécutable directement.
    public static void Restart()
    {
        // Restart only starts the new process and does not end the current one. "open -n" starts a
        // new instance even while this one is still running.
        var app = Platform.AppBundle;
        if (app != null)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/open")
            {
                ArgumentList = { "-n", app }, UseShellExecute = false
            });
        else
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Platform.ExePath) { UseShellExecute = false });
    }
}
