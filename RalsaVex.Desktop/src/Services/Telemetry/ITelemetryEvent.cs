namespace RalsaVex.Desktop.Services.Telemetry;

/// <summary>
/// A single telemetry event the desktop installer can emit. Events implement this
/// interface as a C# <c>record</c>.
///
/// Naming convention: <c>{feature}.{verb}</c>, lowercase snake_case after the dot
/// (e.g. <c>app.startup</c>, <c>nav.page_clicked</c>).
/// </summary>
public interface ITelemetryEvent
{
    /// <summary>Fully-qualified event name (<c>{feature}.{verb}</c>).</summary>
    string EventName { get; }

    /// <summary>
    /// Event-specific fields. Typically the event record itself. Fields should be primitives
    /// or simple records.
    /// </summary>
    object Payload { get; }
}
