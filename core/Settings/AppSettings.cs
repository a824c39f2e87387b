using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Quaverex.Core.Settings;

/// <summary>The user's settings, kept whole in <c>settings.json</c>.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// The path is not saved in the file; Load sets it after reading.
    /// </summary>
    [JsonIgnore] string _file = "";

    // Per-channel source index; a channel on its first source has no entry.
    [JsonProperty("sources")] Dictionary<string, int> _sources = new();

    /// <summary>
    /// NaN by default, so a first run has no stored position.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 760;
    public bool WindowMaximized { get; set; }
    public int Volume { get; set; } = 80;
    public bool Muted { get; set; }
    public string Aspect { get; set; } = "auto";
    public bool AlwaysOnTop { get; set; }
    public bool ShowLogos { get; set; } = true;
    public bool HardwareDecoding { get; set; } = true;
    public int BufferSeconds { get; set; } = 10;
    public bool AutoPlayLast { get; set; } = true;
    public List<string> Favorites { get; set; } = new();
    public string? LastChannelId { get; set; }
    public string MpvPath { get; set; } = "";
    public string EngineHint { get; set; } = "";

    /// <summary>A missing or broken file gives the defaults.</summary>
    public static AppSettings Load(AppPaths paths)
    {
        string file = Path.Combine(paths.Root, "settings.json");
        // A null read gives the defaults.
        var settings = JsonFile.Read<AppSettings>(file) ?? new AppSettings();
        settings._file = file;
        return settings;
    }

    /// <summary>
    /// The write's result is ignored.
    /// </summary>
    public void Save() => JsonFile.Write(_file, this);

    public int StartSource(string channelId)
        => _sources.TryGetValue(channelId, out int index) ? index : 0;

    /// <summary>Index 0 forgets the channel; true when anything changed.</summary>
    public bool RememberSource(string channelId, int index)
    {
        // Comparing through StartSource makes storing 0 for an unknown channel a no-op, so index 0
        // never has an entry. Nothing is saved here; the caller saves when this returns true.
        if (StartSource(channelId) == index) return false;
        if (index == 0) _sources.Remove(channelId);
        else _sources[channelId] = index;
        return true;
    }
}
