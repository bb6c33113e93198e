/*
 * Extracts a ZIP archive appended to its own executable. The last 16 bytes of the file are an
 * 8-byte length followed by the ASCII marker "ARCHPSFX", and the ZIP bytes sit just before them.
 * Files go into the folder given as the first argument, or else into a folder next to the
 * executable named after it. Any entry whose path would land outside that folder stops the
 * extraction. Main returns 0 on success and 1 after printing the error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

// Module auto-extractible Windows : lit sa propre fin de fichier (taille du .zip sur 8 octets
// puis "ARCHPSFX", écrits par Sfx.Build) et extrait le .zip qui les précède.
static class Program
{
    static int Main(string[] args)
    {
        try
        {
            // Chemin de l'assembly (et non du processus, qui est mono sous Mono).
            string exe = typeof(Program).Assembly.Location;
            // With no argument, C:\x\setup.exe extracts into C:\x\setup.
            string dest = args.Length > 0 ? Path.GetFullPath(args[0])
                : Path.Combine(Path.GetDirectoryName(exe), Path.GetFileNameWithoutExtension(exe));
            byte[] payload;
            using (FileStream f = File.OpenRead(exe))
            {
                byte[] tail = new byte[16];
                if (f.Length < 16) throw new Exception("Fichier trop court.");
                f.Seek(-16, SeekOrigin.End);
                Read(f, tail);
                // The length is read as an Int64 in the machine's byte order.
                long len = BitConverter.ToInt64(tail, 0);
                if (Encoding.ASCII.GetString(tail, 8, 8) != "ARCHPSFX" || len <= 0 || len > f.Length - 16)
                    throw new Exception("Aucune archive trouvée dans ce fichier.");
                payload = new byte[len];
                // The payload ends where the trailer starts: with a 1000-byte file and len 600, it
                // spans bytes 384 to 983.
                f.Seek(f.Length - 16 - len, SeekOrigin.Begin);
                Read(f, payload);
            }
            Console.WriteLine("Extraction vers : " + dest);
            Directory.CreateDirectory(dest);
            // The trailing separator keeps a sibling such as "C:\out2" from passing the prefix
            // check for "C:\out".
            string root = dest.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive zip = new ZipArchive(new MemoryStream(payload), ZipArchiveMode.Read))
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    // Refuse les chemins qui sortiraient du dossier de destination.
                    string path = Path.GetFullPath(Path.Combine(dest, e.FullName));
                    if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Chemin interdit dans l'archive : " + e.FullName);
                    // An entry whose name ends in a slash is a folder and has no data to write.
                    if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) { Directory.CreateDirectory(path); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (Stream i = e.Open())
                    using (FileStream o = File.Create(path)) i.CopyTo(o);
                    File.SetLastWriteTime(path, e.LastWriteTime.DateTime);
                }
            Console.WriteLine("Extraction terminée.");
            if (args.Length == 0)
                try { Process.Start("explorer.exe", "\"" + dest + "\""); } catch { }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Erreur pendant l'extraction : " + ex.Message);
            return 1;
        }
    }

    static void Read(Stream s, byte[] buf)
    {
        // Stream.Read may return fewer bytes than asked, so this loops until the buffer is full. A
        // return of 0 means the file ended early.
        for (int n = 0, r; n < buf.Length; n += r)
            if ((r = s.Read(buf, n, buf.Length - n)) <= 0) throw new EndOfStreamException();
    }
}
