using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ArchivePro;

// SKELETON — being written.
public static class Arc
{
    public static string Size(long bytes) => bytes < 0 ? "" : bytes.ToString();
    public static int CompareText(string a, string b) => string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
    public static Regex Wildcards(string mask, bool caseSensitive) => new Regex(".*");
    public static List<string> Volumes(string first) => throw new NotImplementedException();
    public static void Join(OpCtx c, string first, string dest) => throw new NotImplementedException();
    public static void Split(OpCtx c, string path, long volumeBytes, bool deleteSource) => throw new NotImplementedException();
    public static CultureInfo LinuxCulture() => CultureInfo.CurrentCulture;
    public static List<Entry> List(OpCtx c, string path, string pw) => throw new NotImplementedException();
    public static void Extract(OpCtx c, string arc, string dest, List<string> pats, int strip, string pw, int ow, bool flat, bool noTimes) => throw new NotImplementedException();
    public static void Test(OpCtx c, string path, string pw) => throw new NotImplementedException();
    public static string SafeComment(string path) => "";
    public static void Create(OpCtx c, string outPath, CreateOptions o, IList<string> items) => throw new NotImplementedException();
    public static void CopyInto(string item, string dir) => throw new NotImplementedException();
    public static List<string> TopItems(string dir) => throw new NotImplementedException();
    public static void Repack(OpCtx c, string arc, string pw, bool encrypt, Action<string> modify) => throw new NotImplementedException();
    public static int Repair(OpCtx c, string path, string pw, string outPath) => throw new NotImplementedException();
}
