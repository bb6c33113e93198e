using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ArchivePro;

// Langue de l'interface. Les textes du programme sont écrits en français ; une autre langue les
// traduit par une table embarquée (« code.json » : texte français → traduction).
public static class Lang
{
    public static readonly (string code, string label)[] Available = { ("fr", "Français"), ("en", "English") };

    /// <summary>The saved choice: "system" or a language code.</summary>
    public static string Choice { get; private set; } = "system";
    /// <summary>The language in use.</summary>
    public static string Current { get; private set; } = "fr";

    private static Dictionary<string, string> table;

    public static string MB => T("Mo");

    public static void Init()
    {
        Choice = Settings.Get("Lang", "system");
        Apply();
    }

    public static void Choose(string code)
    {
        Settings.Set("Lang", code);
        Choice = code;
        Apply();
    }

    private static void Apply()
    {
        string sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        Current = Choice != "system" ? Choice : Available.Any(a => a.code == sys) ? sys : "fr";
        table = null;
        if (Current == "fr") return;
        using var s = typeof(Lang).Assembly.GetManifestResourceStream(Current + ".json");
        if (s != null) table = JsonSerializer.Deserialize<Dictionary<string, string>>(s);
    }

    /// <summary>
    /// The text in the current language; formatted with the current culture only when arguments are
    /// given, so a text without arguments keeps its braces.
    /// </summary>
    public static string T(string text, params object[] args)
    {
        string s = table != null && table.TryGetValue(text, out var t) ? t : text;
        return args == null || args.Length == 0 ? s : string.Format(CultureInfo.CurrentCulture, s, args);
    }
}
