using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ArchivePro;

// Réglages de l'utilisateur : un fichier JSON clé → valeur dans son dossier de configuration,
// lu une fois puis réécrit à chaque changement.
public static class Settings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "ArchivePro", "settings.json");

    private static readonly object gate = new();
    private static Dictionary<string, string> values;

    /// <summary>While true (capture modes), values change in memory only and the file is never written.</summary>
    public static bool ReadOnly;

    private static Dictionary<string, string> Values
    {
        get
        {
            if (values != null) return values;
            // A missing or damaged file starts from empty settings rather than stopping start-up.
            try { values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)); }
            catch { }
            return values ??= new Dictionary<string, string>();
        }
    }

    public static string Get(string key, string def)
    {
        lock (gate) return Values.TryGetValue(key, out var v) && v != null ? v : def;
    }

    public static void Set(string key, string value)
    {
        lock (gate)
        {
            Values[key] = value;
            if (ReadOnly) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }

    public static bool GetBool(string key, bool def) => bool.TryParse(Get(key, null), out bool b) ? b : def;
    public static void SetBool(string key, bool value) => Set(key, value ? "true" : "false");
    public static int GetInt(string key, int def) => int.TryParse(Get(key, null), out int n) ? n : def;

    /// <summary>The recently opened archives, newest first.</summary>
    public static List<string> Recent() =>
        Get("Recent", "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();

    public static void AddRecent(string path)
    {
        var list = Recent();
        list.Remove(path);
        list.Insert(0, path);
        Set("Recent", string.Join("\n", list.Take(10)));
    }
}
