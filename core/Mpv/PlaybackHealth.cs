using System;
using System.Collections.Generic;

namespace Quaverex.Core.Mpv;

/// <summary>
/// Notes for the log on what a user feels as a bad stream: a UI that froze, stalls and how long
/// they last, and frames dropped fast.
/// </summary>
public sealed class PlaybackHealth
{
    // The UI probe ticks every 200 ms.
    const double ProbeSeconds = 0.2;

    readonly Queue<DateTime> _stalls = new();
    DateTime _lastTick;
    DateTime? _stallSince;
    DateTime _dropsAt;
    long _drops = -1;

    /// <summary>0: the UI probe is off.</summary>
    public double UiGapSeconds { get; init; }

    public string? Tick(DateTime now)
    {
        double gap = _lastTick == default ? 0 : (now - _lastTick).TotalSeconds - ProbeSeconds;
        _lastTick = now;
        return UiGapSeconds > 0 && gap > UiGapSeconds ? $"ui: the window did not answer for {gap:0.0} s" : null;
    }

    public void NewStream()
    {
        _stalls.Clear();
        _stallSince = null;
        _drops = -1;
    }

    public string? State(DateTime now, PlayerState state)
    {
        if (state == PlayerState.Buffering && _stallSince == null)
        {
            _stallSince = now;
            _stalls.Enqueue(now);
            while (now - _stalls.Peek() > TimeSpan.FromMinutes(1)) _stalls.Dequeue();
            return _stalls.Count >= 3 ? $"stalls repeat: {_stalls.Count} in the last minute" : null;
        }
        if (state == PlayerState.Playing && _stallSince is DateTime since)
        {
            _stallSince = null;
            return $"stall ended after {(now - since).TotalSeconds:0.0} s";
        }
        return null;
    }

    /// <summary>A line when the dropped-frame counter rises by more than 2 a second.</summary>
    public string? Drops(DateTime now, long dropped)
    {
        long before = _drops;
        double seconds = (now - _dropsAt).TotalSeconds;
        _drops = dropped;
        _dropsAt = now;
        if (before < 0 || dropped - before < 10 || seconds <= 0) return null;
        return (dropped - before) / seconds > 2 ? $"dropped frames: +{dropped - before} in {seconds:0} s" : null;
    }
}
