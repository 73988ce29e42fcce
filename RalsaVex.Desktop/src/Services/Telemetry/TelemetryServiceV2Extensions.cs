namespace RalsaVex.Desktop.Services.Telemetry;

/// <summary>
/// Explicit bridge from the strongly-typed <see cref="ITelemetryEvent"/>
/// classes to <see cref="TelemetryServiceV2.Track"/>'s string overload.
///
/// The two names overlap (<c>Track(ITelemetryEvent)</c> vs
/// <c>Track(string, Dictionary)</c>); C# resolves overload-by-signature
/// without ambiguity, but the intent is easier to read when the bridge
/// is an obvious <c>ev.Track(this)</c> extension call.
/// </summary>
public static class TelemetryServiceV2Extensions
{
    /// <summary>Emit a strongly-typed telemetry event. No-op when disabled
    /// (the underlying <see cref="TelemetryServiceV2.Track"/> handles that).</summary>
    public static void Track(this TelemetryServiceV2 svc, ITelemetryEvent ev)
        => svc.Track(ev.EventName, ev.Payload);
}
