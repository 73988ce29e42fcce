using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Buffers telemetry events in memory and writes them as JSON lines to a file beside the app's
/// log. There is no telemetry endpoint: the file is the record. Dispose flushes; events tracked
/// after Dispose are ignored. Telemetry never throws into its callers.
/// </summary>
public sealed class TelemetryServiceV2 : IDisposable
{
    private const int FlushThreshold = 50;

    private static readonly Lazy<TelemetryServiceV2> _instance = new(() => new TelemetryServiceV2(
        Path.Combine(AppLogger.Instance.LogsRoot, $"telemetry-{DateTime.Now:yyyyMMdd_HHmmss}.jsonl")));

    /// <summary>Records are their own payload; cycles (Payload => this) are written as null.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    };

    private readonly object _lock = new();
    private readonly List<string> _buffer = new();
    private bool _disposed;

    public static TelemetryServiceV2 Instance => _instance.Value;

    /// <summary>The JSON-lines file the flush appends to.</summary>
    public string FilePath { get; }

    internal TelemetryServiceV2(string filePath)
    {
        FilePath = filePath;
    }

    public void Track(string eventName, object? payload = null)
    {
        string line;
        try
        {
            line = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["ts"] = DateTimeOffset.UtcNow.ToString("o"),
                ["event"] = eventName,
                ["payload"] = payload
            }, JsonOptions);
        }
        catch (Exception)
        {
            return;
        }

        bool flush;
        lock (_lock)
        {
            if (_disposed) return;
            _buffer.Add(line);
            flush = _buffer.Count >= FlushThreshold;
        }
        if (flush) Flush();
    }

    public void TrackPageView(string page) => Track("nav.page_view", new { page });

    /// <summary>Appends the buffered events to <see cref="FilePath"/>.</summary>
    public void Flush()
    {
        lock (_lock)
        {
            if (_buffer.Count == 0) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllLines(FilePath, _buffer, new UTF8Encoding(false));
                _buffer.Clear();
            }
            catch (Exception)
            {
                // Telemetry is best effort; the events stay buffered for the next flush.
            }
        }
    }

    public void Dispose()
    {
        Flush();
        lock (_lock)
        {
            _disposed = true;
            _buffer.Clear();
        }
    }
}
