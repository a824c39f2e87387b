using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaverex.Core.Mpv;

/// <summary>
/// The automatic quality: start at a middle quality, step down when buffering lasts, step up
/// after a long steady play, and never switch twice within a few seconds.
/// </summary>
public sealed class AutoQuality
{
    static readonly TimeSpan Calm = TimeSpan.FromSeconds(10);
    static readonly TimeSpan LastingStall = TimeSpan.FromSeconds(4);
    static readonly TimeSpan Steady = TimeSpan.FromSeconds(60);
    const int StartHeight = 720;

    bool _initialDone;
    DateTime _lastSwitch;
    DateTime? _bufferingSince, _playingSince;

    public void NewStream(DateTime now)
    {
        _initialDone = false;
        _lastSwitch = DateTime.MinValue;
        _bufferingSince = _playingSince = null;
    }

    static List<QualityInfo> Ordered(IReadOnlyList<QualityInfo> qualities)
        => qualities.OrderBy(q => q.Height).ThenBy(q => q.Bitrate).ToList();

    /// <summary>Once per stream: the best quality up to 720p, or the lowest.</summary>
    public QualityInfo? Initial(DateTime now, IReadOnlyList<QualityInfo> qualities)
    {
        if (_initialDone || qualities.Count < 2) return null;
        _initialDone = true;
        var ordered = Ordered(qualities);
        var start = ordered.LastOrDefault(q => q.Height <= StartHeight) ?? ordered[0];
        return Switch(now, start);
    }

    public QualityInfo? Next(DateTime now, PlayerState state, IReadOnlyList<QualityInfo> qualities, long speedBps)
    {
        var ordered = Ordered(qualities);
        int current = ordered.FindIndex(q => q.Selected);
        if (current < 0) return null;
        if (state == PlayerState.Buffering)
        {
            _playingSince = null;
            _bufferingSince ??= now;
            if (current == 0 || now - _bufferingSince < LastingStall || now - _lastSwitch < Calm) return null;
            _bufferingSince = null;
            // The best lower quality the measured speed carries; with no measure, or no known
            // bitrate to measure against (mpv gives none for HLS variants), one step.
            var lower = ordered.Take(current).ToList();
            var carried = speedBps > 0 && lower.Any(q => q.Bitrate > 0) ? lower.LastOrDefault(q => q.Bitrate > 0 && q.Bitrate * 1.2 <= speedBps) ?? lower[0] : lower.Last();
            return Switch(now, carried);
        }
        if (state == PlayerState.Playing)
        {
            _bufferingSince = null;
            _playingSince ??= now;
            if (current == ordered.Count - 1 || now - _playingSince < Steady || now - _lastSwitch < Calm) return null;
            _playingSince = now;
            return Switch(now, ordered[current + 1]);
        }
        return null;
    }

    QualityInfo? Switch(DateTime now, QualityInfo target)
    {
        if (target.Selected) return null;
        _lastSwitch = now;
        return target;
    }
}
