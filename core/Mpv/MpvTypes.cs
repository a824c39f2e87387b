namespace Quaverex.Core.Mpv;

/// <summary>What the player is doing, as the status pill shows it.</summary>
public enum PlayerState { Idle, Loading, Playing, Buffering, Paused, Error }

/// <summary>One video track of a stream, offered as a quality.</summary>
public sealed record QualityInfo(int Id, string Label, int Height, long Bitrate, bool Selected);

/// <summary>One audio track of a stream.</summary>
public sealed record TrackInfo(int Id, string Title, bool Selected);

/// <summary>The picture being shown and how it is decoded.</summary>
public sealed record VideoInfo(int Width, int Height, string Codec, string Hwdec);

/// <summary>How the engine is started; decoding and buffer need a fresh engine to change.</summary>
public sealed class MpvLaunchOptions
{
    public string MpvPath { get; set; } = "";
    /// <summary>The window mpv draws into; 0 lets mpv open its own.</summary>
    public long Wid { get; set; }
    public string PipeName { get; set; } = "";
    public string ConfigDir { get; set; } = "";
    /// <summary>Empty: no log file.</summary>
    public string LogFile { get; set; } = "";
    public string ScreenshotDir { get; set; } = "";
    public int Volume { get; set; } = 80;
    public bool Muted { get; set; }
    public bool HardwareDecoding { get; set; } = true;
    public int BufferSeconds { get; set; } = 10;
    /// <summary>No hardware decoding and the plainest video output, for machines where the defaults fail.</summary>
    public bool SafeMode { get; set; }
}
