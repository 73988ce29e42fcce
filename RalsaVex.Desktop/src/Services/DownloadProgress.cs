namespace RalsaVex.Desktop.Services;

/// <summary>Progress of one download: percentage when the total is known, speed and time left.</summary>
public sealed class DownloadProgress
{
    /// <summary>0–100, or null when the total size is unknown.</summary>
    public double? Percent { get; init; }

    public double BytesPerSecond { get; init; }

    /// <summary>Estimated time left, or null when the total or the speed is unknown.</summary>
    public TimeSpan? Eta { get; init; }

    internal static DownloadProgress Of(long received, long? total, TimeSpan elapsed)
    {
        var speed = elapsed.TotalSeconds > 0 ? received / elapsed.TotalSeconds : 0;
        return new DownloadProgress
        {
            Percent = total > 0 ? Math.Min(100.0, received * 100.0 / total.Value) : null,
            BytesPerSecond = speed,
            Eta = total > 0 && speed > 0 ? TimeSpan.FromSeconds(Math.Max(0, total.Value - received) / speed) : null
        };
    }
}
