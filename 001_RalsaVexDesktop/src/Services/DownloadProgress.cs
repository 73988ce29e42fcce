namespace RalsaVex.Desktop.Services;

/// <summary>Progress of one download: percentage when the total is known, speed and time left.</summary>
public sealed class DownloadProgress
{
    /// <summary>0–100, or null when the total size is unknown.</summary>
    public double? Percent { get; init; }

    public double BytesPerSecond { get; init; }

    /// <summary>Estimated time left, or null when the total or the speed is unknown.</summary>
    public TimeSpan? Eta { get; init; }
}
