using System;
using System.IO;

namespace Quaverex.Core.Settings;

/// <summary>
/// Where the program keeps its files. Runs and tests pass their own root so nothing touches the
/// user's profile.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string? root = null)
    {
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlveRex");
        Cache = Path.Combine(Root, "cache");
        Logs = Path.Combine(Root, "logs");
        MpvConfig = Path.Combine(Root, "mpv");
        string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        DefaultScreenshots = pictures.Length > 0
            ? Path.Combine(pictures, "AlveRex")
            : Path.Combine(Root, "screenshots");
        foreach (var dir in new[] { Root, Cache, Logs, MpvConfig, DefaultScreenshots })
            Directory.CreateDirectory(dir);
    }

    public string Root { get; }
    public string Cache { get; }
    public string Logs { get; }
    public string MpvConfig { get; }
    public string DefaultScreenshots { get; }
}
