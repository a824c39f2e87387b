using System;

namespace Quaverex.Core.Net;

/// <summary>How long a try may load, how many retries a channel gets, and how long to wait between them.</summary>
public static class SourceRetry
{
    public static TimeSpan Limit { get; } = TimeSpan.FromSeconds(20);

    static bool Rotating(int sourceCount, bool pinned) => !pinned && sourceCount > 1;

    /// <summary>A DASH manifest takes longer to open; once rotating among sources, a try gets less time.</summary>
    public static TimeSpan LoadingLimit(bool isDash, int retry, int sourceCount, bool pinned)
    {
        var limit = isDash ? TimeSpan.FromSeconds(35) : Limit;
        return retry > 0 && Rotating(sourceCount, pinned) ? TimeSpan.FromTicks(limit.Ticks * 3 / 5) : limit;
    }

    /// <summary>Enough retries for every source to get a try; a pinned source gives up sooner.</summary>
    public static int MaxRetries(int sourceCount, bool pinned) => pinned ? 2 : Math.Max(3, sourceCount);

    /// <summary>Moving to another source is quick; retrying the same one backs off.</summary>
    public static int DelayMs(int retry, int sourceCount, bool pinned)
        => Rotating(sourceCount, pinned) ? 300 : Math.Min(8000, 1000 << Math.Max(0, Math.Min(retry - 1, 4)));
}
