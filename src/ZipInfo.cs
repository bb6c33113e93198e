/*
 * Reads a ZIP's entry list straight from its central directory, including ZIP64 records, without
 * decompressing anything. It also reads and rewrites the archive comment and writes an empty ZIP.
 * FindEocd locates the end record that Read, ReadComment and WriteComment all start from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ArchivePro;

/// <summary>
/// Packed stays -1 unless a reader fills it.
/// </summary>
public class Entry
{
    public string Path;
    public bool IsDir;
    public long Size, Packed = -1;
    public DateTime Time;
    public string Method = "";
    public bool HasCrc;
    public uint Crc;
    public bool Encrypted;
}

// Lecture/édition ciblée des archives ZIP : répertoire central (ZIP64
// compris) et commentaire de l'archive.
public static class ZipInfo
{
    /// <summary>
    /// Registering the code-page provider lets GetEncoding(437) and OEM pages resolve on .NET; a
    /// failure leaves Oem to fall back to Latin-1.
    /// </summary>
    static ZipInfo()
    {
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }
    }

    internal static int FindEocd(FileStream fs, out byte[] tail, out long tailStart)
    {
        // 65557 is the 22-byte end record plus the largest 65535-byte comment. The scan goes
        // backward, so the signature nearest the end wins. A file under 22 bytes skips the loop
        // and throws.
        int want = (int)Math.Min(fs.Length, 65557);
        tailStart = fs.Length - want;
        tail = new byte[want];
        fs.Position = tailStart;
        ReadFull(fs, tail, want);
        for (int i = want - 22; i >= 0; i--)
            if (tail[i] == 0x50 && tail[i + 1] == 0x4B && tail[i + 2] == 0x05 && tail[i + 3] == 0x06)
                return i;
        throw new InvalidDataException(Lang.T("Fin du répertoire central ZIP introuvable."));
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, hence the loop; a zero read before n bytes
    /// throws.
    /// </summary>
    private static void ReadFull(Stream s, byte[] b, int n)
    {
        int got = 0;
        while (got < n)
        {
            int r = s.Read(b, got, n - got);
            if (r <= 0) throw new EndOfStreamException();
            got += r;
        }
    }

    // Encodage des noms non-UTF8 : code page OEM du système, sinon 437,
    // sinon Latin-1
    private static Encoding Oem()
    {
        try { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
        catch { try { return Encoding.GetEncoding(437); } catch { return Encoding.Latin1; } }
    }

    public static List<Entry> Read(string path)
    {
        var list = new List<Entry>();
        var enc = Oem();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        int eocd = FindEocd(fs, out var tail, out long tailStart);
        // End-record offsets 10, 12 and 16 hold the entry count, the directory size and the
        // directory offset.
        long total16 = BitConverter.ToUInt16(tail, eocd + 10);
        long size32 = BitConverter.ToUInt32(tail, eocd + 12);
        long offs32 = BitConverter.ToUInt32(tail, eocd + 16);
        long eocdAbs = tailStart + eocd;
        // Any saturated field means ZIP64; without the locator signature the 32-bit values are
        // kept.
        if (offs32 == 0xFFFFFFFF || total16 == 0xFFFF || size32 == 0xFFFFFFFF)
        {
            // Le Zip64 EOCD locator (20 octets) précède immédiatement
            // l'EOCD : lecture directe, même quand le fichier est plus
            // grand que les 64 Kio lus plus haut
            var loc = new byte[20];
            fs.Position = eocdAbs - 20;
            ReadFull(fs, loc, 20);
            if (BitConverter.ToUInt32(loc, 0) == 0x07064B50)
            {
                // The locator's field at offset 8 is the absolute position of the ZIP64 end
                // record, whose offsets 32, 40 and 48 hold count, size and offset.
                long z64 = (long)BitConverter.ToUInt64(loc, 8);
                var z = new byte[56];
                fs.Position = z64;
                ReadFull(fs, z, 56);
                total16 = (long)BitConverter.ToUInt64(z, 32);
                size32 = (long)BitConverter.ToUInt64(z, 40);
                offs32 = (long)BitConverter.ToUInt64(z, 48);
                eocdAbs = z64;
            }
        }
        // Measuring back from the end record still finds the directory when bytes were prepended
        // to the archive; the stored offset is used only when that result falls outside the file.
        long cdStart = eocdAbs - size32;
        if (cdStart < 0 || cdStart > fs.Length) cdStart = offs32;
        // These bounds keep the allocation within Array.MaxLength and the read inside the file, so
        // the int cast below cannot overflow.
        if (size32 < 0 || size32 > Array.MaxLength || cdStart < 0 || cdStart > fs.Length || size32 > fs.Length - cdStart)
            throw new InvalidDataException(Lang.T("Répertoire central ZIP invalide."));
        var m = new byte[size32];
        fs.Position = cdStart;
        ReadFull(fs, m, (int)size32);
        long pos = 0;
        int count = m.Length;
        // 46 is the fixed central-header size; parsing stops at the first other signature or when
        // too few bytes remain.
        while (pos + 46 <= count && BitConverter.ToUInt32(m, (int)pos) == 0x02014B50)
        {
            int flags = BitConverter.ToUInt16(m, (int)pos + 8);
            int method = BitConverter.ToUInt16(m, (int)pos + 10);
            int dosT = BitConverter.ToUInt16(m, (int)pos + 12);
            int dosD = BitConverter.ToUInt16(m, (int)pos + 14);
            uint crc = BitConverter.ToUInt32(m, (int)pos + 16);
            long comp = BitConverter.ToUInt32(m, (int)pos + 20);
            long size = BitConverter.ToUInt32(m, (int)pos + 24);
            int nlen = BitConverter.ToUInt16(m, (int)pos + 28);
            int elen = BitConverter.ToUInt16(m, (int)pos + 30);
            int cmlen = BitConverter.ToUInt16(m, (int)pos + 32);
            uint attr = BitConverter.ToUInt32(m, (int)pos + 38);
            // A truncated name or extra field ends parsing, keeping the entries already read.
            if (pos + 46 + nlen + elen > count) break;
            // Flag bit 11 marks UTF-8 names; otherwise the OEM encoding is used.
            string name = ((flags & 0x800) != 0 ? Encoding.UTF8 : enc).GetString(m, (int)pos + 46, nlen);

            // Extension 0x0001 : valeurs 64 bits quand des champs vaudraient 0xFFFFFFFF.
            // L'ordre des champs imposé par l'appnote : taille décompressée,
            // taille compressée, offset local header, disque de départ — seuls
            // ceux à 0xFFFFFFFF sont présents, dans l'ordre.
            int ex = (int)pos + 46 + nlen;
            int exEnd = ex + elen;
            // Each extra block is a 2-byte id and a 2-byte size; only id 1 is read, and each value
            // is taken only if it fits inside that block.
            while (ex + 4 <= exEnd)
            {
                ushort eid = BitConverter.ToUInt16(m, ex);
                int sz = BitConverter.ToUInt16(m, ex + 2);
                if (eid == 0x0001)
                {
                    int q = ex + 4;
                    if (size == 0xFFFFFFFF && q + 8 <= ex + 4 + sz) { size = (long)BitConverter.ToUInt64(m, q); q += 8; }
                    if (comp == 0xFFFFFFFF && q + 8 <= ex + 4 + sz) { comp = (long)BitConverter.ToUInt64(m, q); }
                }
                ex += 4 + sz;
            }

            var entryPath = name.Replace('\\', '/');
            // Directory when the name ends in "/" or the MS-DOS directory bit 0x10 is set in the
            // external attributes.
            bool isDir = entryPath.EndsWith("/") || (attr & 0x10) != 0;
            var e = new Entry
            {
                Path = entryPath,
                IsDir = isDir,
                Size = size,
                Packed = comp,
                Crc = crc,
                HasCrc = !isDir,
                Encrypted = (flags & 1) != 0,
                Method = MethodName(method),
            };
            // MS-DOS date: year 1980 plus bits 9–15, month bits 5–8, day bits 0–4. Time: hour bits
            // 11–15, minute bits 5–10, seconds in 2-second units. A zero month or day becomes 1,
            // and any other invalid value gives DateTime.MinValue.
            try { e.Time = new DateTime(1980 + (dosD >> 9), Math.Max(1, (dosD >> 5) & 15), Math.Max(1, dosD & 31), dosT >> 11, (dosT >> 5) & 63, (dosT & 31) * 2); }
            catch { e.Time = DateTime.MinValue; }
            list.Add(e);
            // Advances past the fixed header, name, extra field and entry comment.
            pos += 46 + nlen + elen + cmlen;
        }
        return list;
    }

    /// <summary>
    /// Method ids from the ZIP format; an unknown id is shown by number.
    /// </summary>
    private static string MethodName(int m) => m switch
    {
        0 => Lang.T("Stockage"),
        8 => "Deflate",
        9 => "Deflate64",
        12 => "BZip2",
        14 => "LZMA",
        93 => "Zstd",
        95 => "XZ",
        98 => "PPMd",
        99 => "AES",
        _ => Lang.T("Méthode {0}", m),
    };

    // Commentaire de l'archive (EOCD : signature (4) + disques (4) + entrées
    // (4) + taille du répertoire (4) + offset (4) = 20, puis 2 octets de
    // longueur du commentaire en 20-21)
    public static string ReadComment(string path)
    {
        // The length is clamped to the bytes actually read after the 22-byte record. The strict
        // UTF-8 decoder throws on invalid bytes, which switches decoding to the OEM page.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        int eocd = FindEocd(fs, out var tail, out _);
        int len = BitConverter.ToUInt16(tail, eocd + 20);
        len = Math.Min(len, tail.Length - eocd - 22);
        if (len <= 0) return "";
        try { return new UTF8Encoding(false, true).GetString(tail, eocd + 22, len); }
        catch { return Oem().GetString(tail, eocd + 22, len); }
    }

    public static void WriteComment(string path, string comment)
    {
        // CRLF is first folded to LF, so existing CRLF pairs do not become CR CR LF.
        var bytes = Encoding.UTF8.GetBytes((comment ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"));
        // The comment length field is 16 bits.
        if (bytes.Length > 65535) throw new Exception(Lang.T("Commentaire trop long (65535 octets max)."));
        using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
        int eocd = FindEocd(fs, out _, out long tailStart);
        long at = tailStart + eocd;
        // Truncating right after the fixed record drops the old comment; the new length is then
        // written little-endian at offset 20, followed by the bytes.
        fs.SetLength(at + 22);
        fs.Position = at + 20;
        fs.WriteByte((byte)(bytes.Length & 0xFF));
        fs.WriteByte((byte)(bytes.Length >> 8));
        fs.Write(bytes, 0, bytes.Length);
    }

    // ZIP vide valide : seulement un EOCD à zéro entrée
    public static void WriteEmpty(string path)
    {
        // Signature followed by zeros: no entries, empty directory at offset 0, and no comment.
        var b = new byte[22];
        b[0] = 0x50; b[1] = 0x4B; b[2] = 0x05; b[3] = 0x06;
        File.WriteAllBytes(path, b);
    }
}
