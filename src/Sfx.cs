/*
 * Builds a self-extracting archive in two steps. First, Arc.Create compresses the items into a
 * payload file inside a temporary directory. Then the output is written as a launcher followed by
 * that payload: on Unix the launcher is a generated sh script, and on Windows it is the embedded
 * stub with a 16-byte trailer after the payload. The temporary directory is deleted in the finally
 * block, whether the build succeeds or throws.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;

namespace ArchivePro;

/// <summary>
/// Création d'archives auto-extractibles. Windows : le module précompilé
/// embarqué en ressource (lit sa propre fin de fichier) + .zip + taille + marqueur.
/// Linux/macOS : un script POSIX sh suivi d'un .tar.gz.
/// </summary>
public static class Sfx
{
    public static bool WindowsAvailable
    {
        get
        {
            // The resource stream is opened only to test whether it exists, and the using
            // statement disposes it straight away.
            using (Stream? stub = Assembly.GetExecutingAssembly().GetManifestResourceStream("sfx-stub.exe"))
                return stub != null;
        }
    }
    public static string Ext(bool unix) => unix ? ".sh" : ".exe";

    public static void Build(OpCtx c, string outPath, bool unix, int level, System.Collections.Generic.List<string> excludes, System.Collections.Generic.IList<string> items)
    {
        string temp = Temp.NewDir();
        try
        {
            string payload = Path.Combine(temp, unix ? "payload.tar.gz" : "payload.zip");
            c.Status = Lang.T("Compression...");
            // A level of zero or below is raised to 1, so the payload is always compressed.
            Arc.Create(c, payload, new CreateOptions { Format = unix ? Fmt.TarGz : Fmt.Zip, Level = Math.Max(1, level), Excludes = excludes }, items);

            c.Status = Lang.T("Création de l'archive auto-extractible...");
            c.Progress = -1;
            if (File.Exists(outPath)) File.Delete(outPath);
            using (FileStream f = File.Create(outPath))
            {
                if (unix)
                {
                    // The script header is written first, and the tar.gz bytes start on the line
                    // right after its closing marker.
                    byte[] head = Encoding.UTF8.GetBytes(Script(Path.GetFileName(Formats.StripExt(outPath))));
                    f.Write(head, 0, head.Length);
                    using (FileStream p = File.OpenRead(payload)) p.CopyTo(f);
                }
                else
                {
                    using (Stream stub = Assembly.GetExecutingAssembly().GetManifestResourceStream("sfx-stub.exe")!)
                    {
                        if (stub == null) throw new Exception(Lang.T("Le module auto-extractible Windows est absent de cette version."));
                        stub.CopyTo(f);
                    }
                    // The length is read before the payload is appended. The file then ends with 8
                    // length bytes and the 8-byte marker. For a 1000-byte payload, the payload
                    // starts at the file length minus 1016.
                    long payloadLen = new FileInfo(payload).Length;
                    using (FileStream p = File.OpenRead(payload)) p.CopyTo(f);
                    f.Write(BitConverter.GetBytes(payloadLen), 0, 8);
                    f.Write(Encoding.ASCII.GetBytes("ARCHPSFX"), 0, 8);
                }
            }
            // SetUnixFileMode is not supported on Windows, hence the guard.
            if (unix && !System.OperatingSystem.IsWindows())
                File.SetUnixFileMode(outPath, File.GetUnixFileMode(outPath) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            c.Log(Lang.T("Créé : {0}", outPath));
        }
        finally { Temp.Delete(temp); }
    }

    private static string Script(string name)
    {
        // These characters are removed so the name cannot break out of the double-quoted sh
        // strings it is placed in.
        string safe = name.Replace("\"", "").Replace("$", "").Replace("`", "").Replace("\\", "");
        return "#!/bin/sh\n# " + Lang.T("Archive auto-extractible créée avec ArchivePro.") + "\n# " + Lang.T("Utilisation : sh \"{0}.sh\" [dossier de destination]", safe) + "\n" +
            "DEST=\"${1:-$(pwd)/" + safe + "}\"\n" +
            "echo \"" + Lang.T("Extraction vers : {0}", "$DEST") + "\"\n" +
            "mkdir -p \"$DEST\" || exit 1\n" +
            "LIGNE=$(awk '/^__ARCHIVE_ARCHIVEPRO__$/ { print NR + 1; exit 0 }' \"$0\")\n" +
            "tail -n +\"$LIGNE\" \"$0\" | tar -xzf - -C \"$DEST\" || { echo \"" + Lang.T("Erreur pendant l'extraction.") + "\"; exit 1; }\n" +
            "echo \"" + Lang.T("Extraction terminée.") + "\"\n" +
            "if [ -z \"$1\" ]; then\n" +
            "  if command -v xdg-open >/dev/null 2>&1; then xdg-open \"$DEST\" >/dev/null 2>&1 &\n" +
            "  elif command -v open >/dev/null 2>&1; then open \"$DEST\"; fi\n" +
            "fi\n" +
            "exit 0\n__ARCHIVE_ARCHIVEPRO__\n";
    }
}
