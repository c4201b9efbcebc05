/*
 * Stores three user options as JSON in settings.json under a given directory. Load falls back to a
 * legacy notifications.json holding a single boolean, then to defaults. Save writes settings.json
 * through a temporary file.
 */
using System.IO;
using System.Text.Json;

namespace Finder;

/// <summary>Small profile-local preferences. Paths contain no searched-volume data.</summary>
sealed class Preferences
{
    public bool NotifyWhenComplete { get; set; } = true;
    public bool KeepInTray { get; set; }
    public bool StartWithWindows { get; set; }

    public static Preferences Load(string directory)
    {
        var path = Path.Combine(directory, "settings.json");
        if (File.Exists(path)) return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path)) ?? new();
        // Compatibility with the older standalone preference file.
        var legacy = Path.Combine(directory, "notifications.json");
        var profile = new Preferences();
        if (File.Exists(legacy)) profile.NotifyWhenComplete = JsonSerializer.Deserialize<bool>(File.ReadAllText(legacy));
        return profile;
    }

    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "settings.json");
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // Writing to .tmp and then replacing means an interrupted write leaves the previous
        // settings.json in place instead of a truncated one.
        File.Move(temp, path, true);
    }
}
