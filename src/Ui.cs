/*
 * Runs archive work on a thread-pool task that shares one OpCtx with the UI, and shows a progress
 * window only when the work outlasts a short grace period. The window polls that context on a
 * timer for log lines, status, progress and completion, and it closes itself once the worker marks
 * the context done. RunArc wraps RunOp in a password-retry loop backed by a per-session password
 * cache. CreateArchives turns the add dialog's options into one or more output jobs and runs them
 * through Produce on the worker. The file-dialog helpers turn storage-provider results into local
 * paths.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using System;
using System.IO;

namespace ArchivePro
{
  // Basic progress window (text log fed by the operation's log queue).
  public class ProgressWindow : Window
  {
    /// <summary>
    /// Shared with the worker thread: the worker writes it, and both the timer and the buttons read
    /// it or set its flags.
    /// </summary>
    private readonly OpCtx c;
    private readonly TextBlock st;
    private readonly ProgressBar pb;
    private readonly TextBox log;
    private readonly Avalonia.Threading.DispatcherTimer tm;
    /// <summary>
    /// Every log line shown so far, kept in its own buffer so each tick appends to it instead of
    /// rebuilding from the queue.
    /// </summary>
    private readonly System.Text.StringBuilder logText = new System.Text.StringBuilder();
    public ProgressWindow(string title, OpCtx ctx)
    {
      c = ctx;
      Title = title;
      Width = 580; Height = 330; CanResize = false;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      ShowInTaskbar = false;
      Icon = Skin.Icon;
      Skin.Dyn(this, Window.BackgroundProperty, "ApBg");
      Grid g = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), Margin = new Thickness(16) };
      st = new TextBlock { Text = title + "...", TextTrimming = TextTrimming.CharacterEllipsis };
      pb = new ProgressBar { IsIndeterminate = true, Minimum = 0, Maximum = 100, Height = 8, Margin = new Thickness(0, 10, 0, 10) };
      log = new TextBox { IsReadOnly = true, AcceptsReturn = true, FontFamily = Fonts.Mono, FontSize = 11.5, TextWrapping = TextWrapping.NoWrap };
      ScrollViewer.SetVerticalScrollBarVisibility(log, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
      Button cancel = new Button { Content = Lang.T("Annuler"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), MinWidth = 90, IsCancel = true };
      // The button only raises the flag; the window stays open until the worker notices it and the
      // context reports Done.
      cancel.Click += (s, e) => { c.Cancel = true; st.Text = Lang.T("Annulation..."); };
      Grid.SetRow(pb, 1); Grid.SetRow(log, 2); Grid.SetRow(cancel, 3);
      g.Children.Add(st); g.Children.Add(pb); g.Children.Add(log); g.Children.Add(cancel);
      Content = g;
      tm = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
      tm.Tick += Tick;
      tm.Start();
      // Closing is vetoed while the work is still running, and it requests cancellation instead;
      // Tick closes the window later, once Done is set.
      Closing += (s, e) => { if (!c.Done) { c.Cancel = true; e.Cancel = true; } };
    }
    private void Tick(object s, EventArgs e)
    {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      // The queue is drained under its own lock, at most 2000 lines per tick, so a flood of output
      // cannot hold up one UI tick.
      lock (c.Logs)
      {
        int n = 0;
        while (c.Logs.Count > 0 && n++ < 2000) sb.AppendLine(c.Logs.Dequeue());
      }
      if (sb.Length > 0)
      {
        logText.Append(sb);
        // Once the buffer passes 60000 chars, only the last 30000 are kept; for example, at 65000
        // chars the first 35000 are removed.
        if (logText.Length > 60000) logText.Remove(0, logText.Length - 30000);
        log.Text = logText.ToString();
        // Moving the caret to the end keeps the newest line in view.
        log.CaretIndex = log.Text.Length;
      }
      // After a cancel, the worker's status is no longer copied in, so "Annulation..." stays
      // visible.
      if (c.Status.Length > 0 && !c.Cancel) st.Text = c.Status;
      double p = c.Progress;
      // A negative progress value means unknown and shows the bar as indeterminate; a value in
      // 0..1 is scaled to the 0..100 range, so 0.42 gives 42.
      pb.IsIndeterminate = p < 0;
      if (p >= 0) pb.Value = p * 100;
      // The timer is stopped first, and Close now passes the Closing handler because Done is true.
      if (c.Done) { tm.Stop(); Close(); }
    }
  }

  // === UI helpers ======================================================
  public static class Ui
  {
    // Passwords aren't persisted, but we remember the ones used in this session
    // (by archive path) so a re-open doesn't prompt again.
    private static readonly System.Collections.Generic.Dictionary<string, string> Passwords = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Returns null for an archive with no password stored this session. Keys are compared
    /// ordinally, so two spellings of one path are stored as separate entries.
    /// </summary>
    public static string KnownPassword(string arc)
    {
      string p;
      return Passwords.TryGetValue(arc, out p) ? p : null;
    }
    public static void SetPassword(string arc, string pw) { Passwords[arc] = pw; }
    // === Dialogs =======================================================
    public static async System.Threading.Tasks.Task<int> Msg(Window owner, string text, string kind, params string[] buttons)
    {
      MsgDlg d = new MsgDlg(text, kind, buttons);
      await d.ShowAsync(owner);
      return d.Choice;
    }
    public static System.Threading.Tasks.Task Error(Window o, string m) { return Msg(o, m, "error", "OK"); }
    public static System.Threading.Tasks.Task Info(Window o, string m) { return Msg(o, m, "info", "OK"); }
    public static async System.Threading.Tasks.Task<bool> Confirm(Window o, string m)
    {
      // Oui is at index 0; any other Choice value counts as a no.
      return await Msg(o, m, "question", Lang.T("Oui"), Lang.T("Non")) == 0;
    }

    // === Background operation =========================================
    public static async System.Threading.Tasks.Task<Exception> RunOp(Window owner, string title, Action<OpCtx> work)
    {
      OpCtx c = new OpCtx();
      // Exceptions are caught into c.Error, so the task itself never faults. Done is set in
      // finally, so the progress window can close even after a failure.
      System.Threading.Tasks.Task task = System.Threading.Tasks.Task.Run(() => { try { work(c); } catch (Exception x) { c.Error = x; } finally { c.Done = true; } });
      // Work that finishes within 350 ms never shows a progress window.
      await System.Threading.Tasks.Task.WhenAny(task, System.Threading.Tasks.Task.Delay(350));
      if (!task.IsCompleted)
      {
        ProgressWindow d = new ProgressWindow(title, c);
        // With a visible owner, the window is shown modally over it; otherwise it becomes a
        // standalone window centered on the screen, with a taskbar entry, and a completion source
        // signalled from Closed stands in for the modal await.
        if (owner != null && owner.IsVisible) await d.ShowDialog(owner);
        else
        {
          System.Threading.Tasks.TaskCompletionSource<bool> tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
          d.Closed += (s, e) => tcs.TrySetResult(true);
          d.WindowStartupLocation = WindowStartupLocation.CenterScreen;
          d.ShowInTaskbar = true;
          d.Show();
          await tcs.Task;
        }
      }
      // The window can close as soon as Done is set, just before the task finishes, so the task is
      // still awaited before c.Error is read.
      await task;
      return c.Error;
    }
    // Runs a (possibly partial) operation on an archive, supplying a password
    // and retrying with a prompt while the archive reports it needs one.
    // Returns false to silently leave the current window untouched on cancel.
    public static async System.Threading.Tasks.Task<bool> RunArc(Window owner, string title, string arc, Action<OpCtx, string> work)
    {
      string pw = KnownPassword(arc);
      bool asked = false;
      while (true)
      {
        string cur = pw;
        // cur is a copy taken for each attempt, so the lambda sees the password for this try and
        // not a later one.
        Exception err = await RunOp(owner, title, c => work(c, cur));
        if (err == null)
        {
          // Only a password that worked and is not empty gets cached.
          if (!string.IsNullOrEmpty(cur)) Passwords[arc] = cur;
          return true;
        }
        // A cancelled operation returns false without any message.
        if (err is OperationCanceledException) return false;
        if (err is PasswordException)
        {
          // The prompt is marked wrong once a password has already been tried or asked for. For
          // example, a cached password that fails gives asked=false and cur non-empty, so the
          // prompt says it was incorrect, while the very first prompt for an archive with no
          // password does not.
          pw = await PasswordDialog.Ask(owner, Path.GetFileName(arc), asked || !string.IsNullOrEmpty(cur));
          asked = true;
          // A null from the dialog means the user cancelled, so the loop ends.
          if (pw == null) return false;
          continue;
        }
        await Error(owner, err.Message);
        return false;
      }
    }

    public static async System.Threading.Tasks.Task<bool> Recycle(Window owner, System.Collections.Generic.IEnumerable<string> paths)
    {
      // Stops at the first path that fails, shows the error and returns false; paths already
      // recycled stay recycled.
      foreach (string path in paths)
        try { Platform.Recycle(path); }
        catch (Exception x) { await Error(owner, x.Message); return false; }
      return true;
    }
    // Form -> single archive or a full SFX installer; returns the produced path.
    public static string Produce(OpCtx c, CreateOptions o, string outPath, System.Collections.Generic.IList<string> items, bool update = false)
    {
      // The SFX branch builds the installer alone and returns its own path, skipping the comment,
      // test and volume-splitting steps below.
      if (o.Sfx)
      {
        string sfx = Formats.StripExt(outPath) + Sfx.Ext(o.SfxUnix);
        Sfx.Build(c, sfx, o.SfxUnix, o.Level, o.Excludes, items);
        return sfx;
      }
      c.Status = Lang.T("Compression de {0}...", Path.GetFileName(outPath));
      // On update with an existing file, Repack gets the password, a flag for whether it is
      // non-empty, and a callback that copies every item into the directory it is given.
      if (update && File.Exists(outPath))
        Arc.Repack(c, outPath, o.Password, !string.IsNullOrEmpty(o.Password), dir => { foreach (string it in items) Arc.CopyInto(it, dir); });
      else
        Arc.Create(c, outPath, o, items);
      // The comment is written only when the output is detected as Zip.
      if (!string.IsNullOrEmpty(o.Comment) && Formats.Detect(outPath) == Fmt.Zip) ZipInfo.WriteComment(outPath, o.Comment);
      // A Progress of -1 switches the progress bar to indeterminate during the test.
      if (o.Test) { c.Status = Lang.T("Test de l'archive..."); c.Progress = -1; Arc.Test(c, outPath, o.Password); }
      // Splitting into volumes runs last, after any test of the whole archive.
      if (o.VolumeBytes > 0) { c.Status = Lang.T("Découpage en volumes..."); Arc.Split(c, outPath, o.VolumeBytes, true); }
      return outPath;
    }
    // "Add to archive". Asks for options. Returns true on success.
    public static async System.Threading.Tasks.Task<bool> CreateArchives(Window owner, System.Collections.Generic.List<string> files)
    {
      if (files.Count == 0) { await Info(owner, Lang.T("Sélectionne d'abord les fichiers ou dossiers à compresser.")); return false; }
      AddDialog dlg = new AddDialog(files, false);
      if (!await dlg.ShowAsync(owner)) return false;
      CreateOptions o = dlg.Options;
      var jobs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>>();
      string ext = Formats.Ext(o.Format);
      // With Separate set but only one item, the single job below uses o.Path as it is.
      if (o.Separate && files.Count > 1)
      {
        // Every separate archive goes into the folder of the chosen output path.
        string dir = Path.GetDirectoryName(Path.GetFullPath(o.Path));
        foreach (string f in files)
        {
          // Folders keep their full name (trailing separator removed so GetFileName isn't empty);
          // files lose their extension, unless an earlier item already took that archive name.
          string nm = Directory.Exists(f) ? Path.GetFileName(f.TrimEnd(Path.DirectorySeparatorChar)) : Path.GetFileNameWithoutExtension(f);
          // For example, if Ext gives ".zip", a.txt becomes a.zip, and a later a.doc collides with
          // it and becomes a.doc.zip. The fallback name is not checked again for a collision.
          if (jobs.Exists(j => string.Equals(j.Key, Path.Combine(dir, nm + ext), Platform.PathCmp))) nm = Path.GetFileName(f);
          jobs.Add(new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>(Path.Combine(dir, nm + ext), new System.Collections.Generic.List<string> { f }));
        }
      }
      else jobs.Add(new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>(o.Path, files));
      bool update = false;
      // The add-or-replace question is asked only for a single non-SFX job whose target already
      // exists as a detected archive. Answer 0 means add, 1 means replace, and anything else
      // cancels.
      if (!o.Sfx && jobs.Count == 1 && File.Exists(o.Path) && Formats.Detect(o.Path) != Fmt.Other)
      {
        int ans = await Msg(owner, Lang.T("L'archive « {0} » existe déjà.", Path.GetFileName(o.Path)), "question", Lang.T("Ajouter les fichiers"), Lang.T("Remplacer l'archive"), Lang.T("Annuler"));
        if (ans != 0 && ans != 1) return false;
        update = ans == 0;
      }
      Exception err = await RunOp(owner, Lang.T("Création de l'archive"), c =>
      {
        // All jobs run in one background operation, so one progress window covers them all, and an
        // exception stops the remaining jobs.
        foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>> j in jobs) { c.Check(); Produce(c, o, j.Key, j.Value, update); }
      });
      if (err is OperationCanceledException) return false;
      // Here a password error refers to the existing archive being updated; no prompt is shown,
      // unlike in RunArc.
      if (err is PasswordException) { await Error(owner, Lang.T("L'archive existante est protégée : indique son mot de passe dans les options.")); return false; }
      if (err != null) { await Error(owner, err.Message); return false; }
      // The originals are recycled only after every job succeeded; true is returned whatever
      // Recycle reports.
      if (o.DeleteAfter) await Recycle(owner, files);
      return true;
    }

    // === File dialogs (Avalonia StorageProvider) ======================
    private static async System.Threading.Tasks.Task<Avalonia.Platform.Storage.IStorageFolder> Start(Avalonia.Platform.Storage.IStorageProvider sp, string dir)
    {
      // A missing folder, or any failure to resolve it, returns null, and the picker then opens at
      // its default location.
      if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
      try { return await sp.TryGetFolderFromPathAsync(dir); } catch { return null; }
    }
    public static Avalonia.Platform.Storage.FilePickerFileType ArchiveFiles
    {
      get
      {
        // A new filter instance is built on each access.
        return new Avalonia.Platform.Storage.FilePickerFileType(Lang.T("Archives"))
        {
          Patterns = new[] { "*.zip", "*.7z", "*.rar", "*.tar", "*.gz", "*.tgz", "*.bz2", "*.tbz2", "*.xz", "*.txz", "*.zst", "*.cab", "*.iso", "*.jar", "*.lzh", "*.cpio", "*.xar", "*.001" },
          AppleUniformTypeIdentifiers = new[] { "public.archive", "public.zip-archive", "public.data" },
          MimeTypes = new[] { "application/zip", "application/x-7z-compressed", "application/vnd.rar", "application/x-tar", "application/gzip", "application/x-xz", "application/x-cd-image" }
        };
      }
    }
    public static async System.Threading.Tasks.Task<System.Collections.Generic.List<string>> OpenFiles(TopLevel top, string title, bool multi, string dir, params Avalonia.Platform.Storage.FilePickerFileType[] types)
    {
      Avalonia.Platform.Storage.IStorageProvider sp = top.StorageProvider;
      Avalonia.Platform.Storage.FilePickerOpenOptions opt = new Avalonia.Platform.Storage.FilePickerOpenOptions { Title = title, AllowMultiple = multi, SuggestedStartLocation = await Start(sp, dir) };
      // An "all files" entry is added after the given types only when at least one type was
      // passed.
      if (types.Length > 0)
        opt.FileTypeFilter = new System.Collections.Generic.List<Avalonia.Platform.Storage.FilePickerFileType>(types) { new Avalonia.Platform.Storage.FilePickerFileType(Lang.T("Tous les fichiers")) { Patterns = new[] { "*.*" }, MimeTypes = new[] { "*/*" } } };
      var res = await sp.OpenFilePickerAsync(opt);
      var list = new System.Collections.Generic.List<string>();
      // Picked items that have no local path are dropped.
      foreach (Avalonia.Platform.Storage.IStorageFile f in res) { string p = f.TryGetLocalPath(); if (p != null) list.Add(p); }
      return list;
    }
    public static async System.Threading.Tasks.Task<string> PickFolder(TopLevel top, string title, string dir)
    {
      Avalonia.Platform.Storage.IStorageProvider sp = top.StorageProvider;
      Avalonia.Platform.Storage.FolderPickerOpenOptions opt = new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = title, SuggestedStartLocation = await Start(sp, dir) };
      var res = await sp.OpenFolderPickerAsync(opt);
      // Only the first chosen folder is used; null is returned when nothing was picked or it has
      // no local path.
      return res.Count > 0 ? res[0].TryGetLocalPath() : null;
    }
    public static async System.Threading.Tasks.Task<string> SaveFile(TopLevel top, string title, string name, string dir)
    {
      Avalonia.Platform.Storage.IStorageProvider sp = top.StorageProvider;
      // The picker itself does not ask about overwriting an existing file.
      Avalonia.Platform.Storage.FilePickerSaveOptions opt = new Avalonia.Platform.Storage.FilePickerSaveOptions { Title = title, SuggestedFileName = name, SuggestedStartLocation = await Start(sp, dir), ShowOverwritePrompt = false };
      Avalonia.Platform.Storage.IStorageFile f = await sp.SaveFilePickerAsync(opt);
      return f == null ? null : f.TryGetLocalPath();
    }
    public static async System.Threading.Tasks.Task SetClipboard(TopLevel top, string text)
    {
      // A missing TopLevel or clipboard makes this a no-op, and clipboard failures are swallowed.
      try { if (top != null && top.Clipboard != null) await top.Clipboard.SetTextAsync(text); } catch { }
    }
  }


}
