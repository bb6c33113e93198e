using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace ArchivePro.Tests;

// Switching the language changes global state that other tests read, so the class runs in a
// collection that xunit never runs in parallel with anything else.
[CollectionDefinition("Lang", DisableParallelization = true)]
public class LangCollection { }

[Collection("Lang")]
public class LangTests
{
    // ------------------------------------------------------------------ source scanning

    static string SrcDir()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "src", "ArchivePro.csproj"))) return Path.Combine(d.FullName, "src");
        throw new DirectoryNotFoundException("src/ArchivePro.csproj not found above " + AppContext.BaseDirectory);
    }

    static IEnumerable<string> SourceFiles(string src) =>
        Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories)
            .Where(f =>
            {
                var rel = Path.GetRelativePath(src, f).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return !rel.Contains("bin") && !rel.Contains("obj");
            })
            .OrderBy(f => f, StringComparer.Ordinal);

    /// <summary>
    /// The source with every comment replaced by spaces (same length, so positions and line numbers
    /// stay valid). String and char literals are kept; interpolation holes are read as code.
    /// </summary>
    static string MaskComments(string s)
    {
        var b = new StringBuilder(s);
        int i = 0;
        void Blank(int from, int to) { for (int k = from; k < to && k < s.Length; k++) if (s[k] != '\n') b[k] = ' '; }

        int SkipRegular(int j) // j at the opening quote
        {
            for (j++; j < s.Length && s[j] != '"' && s[j] != '\n'; j++) if (s[j] == '\\') j++;
            return j + 1;
        }
        int SkipVerbatim(int j) // j at the opening quote
        {
            for (j++; j < s.Length; j++)
                if (s[j] == '"') { if (j + 1 < s.Length && s[j + 1] == '"') j++; else return j + 1; }
            return j;
        }
        int SkipRaw(int j) // j at the first of three or more quotes
        {
            int n = 0; while (j + n < s.Length && s[j + n] == '"') n++;
            string close = new string('"', n);
            int e = s.IndexOf(close, j + n, StringComparison.Ordinal);
            return e < 0 ? s.Length : e + n;
        }
        int SkipInterpolated(int j, bool verbatim) // j at the opening quote
        {
            int depth = 0;
            for (j++; j < s.Length; j++)
            {
                char c = s[j];
                if (depth == 0)
                {
                    if (c == '"') { if (verbatim && j + 1 < s.Length && s[j + 1] == '"') { j++; continue; } return j + 1; }
                    if (!verbatim && c == '\\') { j++; continue; }
                    if (c == '{') { if (j + 1 < s.Length && s[j + 1] == '{') { j++; continue; } depth = 1; }
                }
                else
                {
                    // Code inside a hole: nested literals are skipped whole, comments blanked.
                    int k = Code(j);
                    if (k != j) { j = k - 1; continue; }
                    if (c == '{') depth++;
                    else if (c == '}') depth--;
                }
            }
            return j;
        }
        // Skips one token starting at j if it is a literal or a comment; returns j otherwise.
        int Code(int j)
        {
            char c = s[j];
            if (c == '/' && j + 1 < s.Length && s[j + 1] == '/')
            { int e = s.IndexOf('\n', j); if (e < 0) e = s.Length; Blank(j, e); return e; }
            if (c == '/' && j + 1 < s.Length && s[j + 1] == '*')
            { int e = s.IndexOf("*/", j + 2, StringComparison.Ordinal); e = e < 0 ? s.Length : e + 2; Blank(j, e); return e; }
            if (c == '\'')
            { int k = j + 1; if (k < s.Length && s[k] == '\\') k++; int e = s.IndexOf('\'', k + 1); return e < 0 ? s.Length : e + 1; }
            if (s.AsSpan(j).StartsWith("\"\"\"")) return SkipRaw(j);
            if (c == '"') return SkipRegular(j);
            if (s.AsSpan(j).StartsWith("@\"")) return SkipVerbatim(j + 1);
            if (s.AsSpan(j).StartsWith("$@\"") || s.AsSpan(j).StartsWith("@$\"")) return SkipInterpolated(j + 2, true);
            if (s.AsSpan(j).StartsWith("$\"\"\"")) return SkipRaw(j + 1);
            if (s.AsSpan(j).StartsWith("$\"")) return SkipInterpolated(j + 1, false);
            return j;
        }
        while (i < s.Length) { int k = Code(i); i = k == i ? i + 1 : k; }
        return b.ToString();
    }

    static int SkipSpace(string s, int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        return i;
    }

    /// <summary>A regular or verbatim literal at i (not interpolated or raw): its value and the index after it.</summary>
    static (string? value, int end) Literal(string s, int i)
    {
        if (i < s.Length && s[i] == '"' && !s.AsSpan(i).StartsWith("\"\"\""))
        {
            var v = new StringBuilder();
            for (int j = i + 1; j < s.Length; j++)
            {
                char c = s[j];
                if (c == '"') return (v.ToString(), j + 1);
                if (c != '\\') { v.Append(c); continue; }
                char e = s[++j];
                switch (e)
                {
                    case 'n': v.Append('\n'); break;
                    case 't': v.Append('\t'); break;
                    case 'r': v.Append('\r'); break;
                    case '0': v.Append('\0'); break;
                    case 'u': v.Append((char)Convert.ToInt32(s.Substring(j + 1, 4), 16)); j += 4; break;
                    case 'x':
                        int n = 0; while (n < 4 && j + 1 + n < s.Length && Uri.IsHexDigit(s[j + 1 + n])) n++;
                        v.Append((char)Convert.ToInt32(s.Substring(j + 1, n), 16)); j += n; break;
                    default: v.Append(e); break; // \" \\ \'
                }
            }
        }
        if (s.AsSpan(i).StartsWith("@\""))
        {
            var v = new StringBuilder();
            for (int j = i + 2; j < s.Length; j++)
            {
                if (s[j] != '"') { v.Append(s[j]); continue; }
                if (j + 1 < s.Length && s[j + 1] == '"') { v.Append('"'); j++; continue; }
                return (v.ToString(), j + 1);
            }
        }
        return (null, i);
    }

    /// <summary>"a" + "b" + ... at i, ending before a top-level ',' ')' or '}': the joined value, or null.</summary>
    static (string? value, int end) Concatenation(string s, int i, string enders)
    {
        var sb = new StringBuilder();
        while (true)
        {
            var (v, e) = Literal(s, SkipSpace(s, i));
            if (v == null) return (null, i);
            sb.Append(v);
            i = SkipSpace(s, e);
            if (i < s.Length && s[i] == '+') { i++; continue; }
            return i < s.Length && enders.Contains(s[i]) ? (sb.ToString(), i) : (null, i);
        }
    }

    /// <summary>
    /// The literals of an array initializer "Name = { "a", "b" }" or "Name = new[] { ... }" in the
    /// same file, for calls such as Lang.T(Units[u]); null when there is none or it holds
    /// something other than literals.
    /// </summary>
    static List<string>? ArrayLiterals(string masked, string name)
    {
        var m = Regex.Match(masked, @"\b" + Regex.Escape(name) + @"\s*=\s*(?:new\s*[\w\.]*\s*\[\s*\]\s*)?\{");
        if (!m.Success) return null;
        var list = new List<string>();
        int i = m.Index + m.Length;
        while (true)
        {
            i = SkipSpace(masked, i);
            if (masked[i] == '}') return list;
            var (v, e) = Concatenation(masked, i, ",}");
            if (v == null) return null;
            list.Add(v);
            i = SkipSpace(masked, e);
            if (masked[i] == ',') i++;
        }
    }

    /// <summary>Every text passed to Lang.T in src/, with where it is used, and the calls that could not be read.</summary>
    static (Dictionary<string, string> keys, List<string> unreadable) Extract()
    {
        string src = SrcDir();
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        var unreadable = new List<string>();
        foreach (var file in SourceFiles(src))
        {
            string masked = MaskComments(File.ReadAllText(file));
            string name = Path.GetFileName(file);
            // Inside Lang itself, T("...") is called without the class name (Lang.MB).
            string pattern = name == "Lang.cs" ? @"(?<![\w\.])(?:Lang\.)?T\(\s*(?="")" : @"(?<![\w\.])Lang\.T\(";
            foreach (Match m in Regex.Matches(masked, pattern))
            {
                string where = name + ":" + (masked.Take(m.Index).Count(c => c == '\n') + 1);
                int i = SkipSpace(masked, m.Index + m.Length);
                var (v, _) = Concatenation(masked, i, ",)");
                if (v != null) { keys.TryAdd(v, where); continue; }
                // Lang.T(name) or Lang.T(name[index]) with an array of literals in the same file.
                var id = Regex.Match(masked.Substring(i), @"^(\w+)\s*(?:\[[^\]]*\])?\s*[,\)]");
                var arr = id.Success ? ArrayLiterals(masked, id.Groups[1].Value) : null;
                if (arr != null) { foreach (var a in arr) keys.TryAdd(a, where); continue; }
                string text = masked.Substring(i, Math.Min(60, masked.Length - i)).Split('\n')[0];
                unreadable.Add(where + "  Lang.T(" + text);
            }
        }
        return (keys, unreadable);
    }

    static Dictionary<string, string> English() =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(SrcDir(), "lang", "en.json")))!;

    static string Show(string s) => JsonSerializer.Serialize(s, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    // ------------------------------------------------------------------ tests

    [Fact]
    public void EveryTranslatedTextHasAnEnglishEntry()
    {
        var (keys, unreadable) = Extract();
        Assert.True(keys.Count > 300, "only " + keys.Count + " Lang.T texts found: the scan is broken");
        var en = English();
        var missing = keys.Where(k => !en.ContainsKey(k.Key)).Select(k => k.Value + "  " + Show(k.Key)).ToList();
        Assert.True(missing.Count == 0, missing.Count + " text(s) missing from src/lang/en.json:\n" + string.Join("\n", missing));
        // A call whose argument is neither literals nor an array of literals in the same file
        // (for example an interpolated string) cannot be translated through the table.
        Assert.True(unreadable.Count == 0, "Lang.T call(s) whose text cannot be checked:\n" + string.Join("\n", unreadable));
    }

    [Fact]
    public void EnglishEntriesKeepTheirPlaceholders()
    {
        var ph = new Regex(@"\{\d+[^{}]*\}");
        var bad = English().Where(e =>
                !ph.Matches(e.Key).Select(m => m.Value).Order().SequenceEqual(ph.Matches(e.Value).Select(m => m.Value).Order()))
            .Select(e => Show(e.Key) + " -> " + Show(e.Value)).ToList();
        Assert.True(bad.Count == 0, "placeholders differ:\n" + string.Join("\n", bad));
    }

    [Fact]
    public void SwitchingToEnglishTranslatesAndFormats()
    {
        Assert.Contains(Lang.Available, a => a.code == "en" && a.label == "English");
        string before = Lang.Choice;
        try
        {
            Lang.Choose("en");
            Assert.Equal("en", Lang.Current);
            Assert.Equal("Tried: libfoo.so", Lang.T("Essayé : {0}", "libfoo.so"));
            Assert.Equal("MB", Lang.MB);
            Assert.Equal("zz {0} not in the table", Lang.T("zz {0} not in the table"));
        }
        finally { Lang.Choose(before); }
        Assert.Equal(before, Lang.Choice);
    }
}
