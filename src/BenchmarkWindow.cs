/*
 * Measures Deflate throughput on a background thread. The thread builds a 64 MiB buffer,
 * compresses it at Fastest and then Optimal, and then inflates the Optimal output, posting
 * progress and results to the UI thread. The volatile stop flag is set by Fermer or by closing the
 * window, and it is only checked between stages, so a running stage always finishes first. An
 * early stop returns without the final report and leaves Démarrer disabled.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using I = Avalonia.Interactivity;

namespace ArchivePro;

public class BenchmarkWindow : Dlg
{
    readonly TextBlock res;
    readonly Button go;
    volatile bool stop;

    public BenchmarkWindow() : base(Lang.T("Test de performance (Benchmark)"))
    {
        res = new TextBlock
        {
            FontFamily = Fonts.Mono,
            FontSize = 13,
            MinWidth = 500,
            MinHeight = 170,
            TextWrapping = TextWrapping.Wrap,
            Text = Lang.T("{0} cœur(s) logique(s) détecté(s).\n\nClique sur « Démarrer » pour mesurer la vitesse\nde compression et de décompression (Deflate, 64 Mo).",
                          Environment.ProcessorCount)
        };
        Row(null, res);

        go = new Button { Content = Lang.T("Démarrer"), MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        go.Classes.Add("accent");
        go.Click += (_, _) => Start();
        var close = new Button { Content = Lang.T("Fermer"), MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        close.Click += (_, _) => { stop = true; Close(false); };
        var bp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        bp.Children.Add(go);
        bp.Children.Add(close);
        Row(null, bp);

        Closing += (_, _) => stop = true;
    }

    void Start()
    {
        go.IsEnabled = false;
        res.Text = Lang.T("Préparation des données...");
        new Thread(() =>
        {
            var sb = new StringBuilder();
            try
            {
                const int size = 64 * 1048576;
                var data = new byte[size];
                // A fixed seed gives identical data on every run, so results can be compared.
                // About one step in ten writes a random byte, and the rest write whole words,
                // which keeps the data compressible.
                var rnd = new Random(42);
                string[] words = { "archive", "compression", "fichier", "données", "dossier", "ArchivePro", "volume",
                                   "test ", "\r\n", "0123456789", "lorem ", "ipsum " };
                int k = 0;
                while (k < size)
                {
                    if (rnd.Next(10) == 0) data[k++] = (byte)rnd.Next(256);
                    else
                    {
                        byte[] w = Encoding.UTF8.GetBytes(words[rnd.Next(words.Length)]);
                        // The last word is cut off once the buffer is full.
                        for (int m = 0; m < w.Length && k < size; m++) data[k++] = w[m];
                    }
                }
                sb.AppendLine(Lang.T("Données : {0}, {1} cœur(s)", Arc.Size(size), Environment.ProcessorCount));
                sb.AppendLine();

                byte[]? keep = null;
                foreach (var lvl in new[] { CompressionLevel.Fastest, CompressionLevel.Optimal })
                {
                    if (stop) return;
                    Show(sb + Lang.T("Compression {0} en cours...", lvl == CompressionLevel.Fastest ? Lang.T("rapide") : Lang.T("optimale")));
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var ms = new MemoryStream();
                    // leaveOpen keeps ms readable after disposal, which flushes the final block.
                    // The stopwatch stops after that, so the flush is included in the timing.
                    using (var ds = new DeflateStream(ms, lvl, true))
                        ds.Write(data, 0, size);
                    sw.Stop();
                    byte[] compressed = ms.ToArray();
                    // Only the Optimal output is kept, as the input for the decompression timing.
                    if (lvl == CompressionLevel.Optimal) keep = compressed;
                    long outLen = compressed.Length;
                    // The rate is MiB of input per second. The ratio is output over input, so 16
                    // MiB of output gives 25.0 %.
                    sb.AppendLine(Lang.T("Compression {0,-9}: {1,8:0.0} Mo/s   taux {2:0.0} %",
                        lvl == CompressionLevel.Fastest ? Lang.T("rapide") : Lang.T("optimale"), size / 1048576.0 / sw.Elapsed.TotalSeconds, 100.0 * outLen / size));
                }
                if (stop) return;

                Show(sb + Lang.T("Décompression en cours..."));
                var st = System.Diagnostics.Stopwatch.StartNew();
                using (var ds = new DeflateStream(new MemoryStream(keep!), CompressionMode.Decompress))
                    ds.CopyTo(Stream.Null);
                st.Stop();
                sb.AppendLine(Lang.T("Décompression      : {0,8:0.0} Mo/s", size / 1048576.0 / st.Elapsed.TotalSeconds));
                sb.AppendLine();
                sb.AppendLine(Lang.T("Aucune erreur détectée."));
            }
            catch (Exception ex) { sb.AppendLine(Lang.T("Erreur : {0}", ex.Message)); }
            Show(sb.ToString());
            Avalonia.Threading.Dispatcher.UIThread.Post(() => go.IsEnabled = true);
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Control updates must run on the UI thread. The status texts passed here are sb plus a
    /// trailing line, which are shown but not kept in sb.
    /// </summary>
    void Show(string s) => Avalonia.Threading.Dispatcher.UIThread.Post(() => res.Text = s);
}
