namespace RalsaVex.Desktop.Services.Telemetry;

/// <summary>
/// Catalogue of telemetry events the desktop installer can emit. Naming convention:
/// <c>{feature}.{verb}</c>, all-lowercase, snake_case after the dot.
/// </summary>
/// <remarks>
/// Every event is a record implementing <see cref="ITelemetryEvent"/>. Keep the surface narrow —
/// only emit fields the dashboard actually wants. Privacy guarantee: NEVER add account numbers,
/// credentials, token material, or raw bot file bytes to any event.
/// </remarks>
public static partial class TelemetryEvents
{
    /// <summary>App-update family events.</summary>
    public static partial class Update
    {
        /// <summary>
        /// Canonical values for the <c>{reason}</c> payload key on an install-time
        /// <c>update.apply_failed</c>. Flat <c>string</c> constants so callers can't mistype them.
        /// </summary>
        public static class FailureReason
        {
            /// <summary><c>terminal64.exe</c> is running and the install dir is read-only.</summary>
            public const string Mt5Lock = "mt5_lock";

            /// <summary>Anything not classified above (exception type, pre-launch I/O failure, etc.).</summary>
            public const string Other = "other";

            /// <summary>
            /// The two-path swap succeeded on exactly one of the two paths and failed on the other.
            /// </summary>
            public const string PartialBoth = "partial_both";

            /// <summary>
            /// The Classic swap pass had nothing to swap.
            /// </summary>
            public const string ClassicUnverified = "classic_unverified";

            /// <summary>
            /// The swap succeeded on the main path but the portable part was not swapped.
            /// </summary>
            public const string PortablePartial = "portable_partial";
        }
    }

    /// <summary>App-shell (boot, navigation) family events.</summary>
    public static class App
    {
        /// <summary>
        /// Emitted when the app has finished starting up. No payload fields.
        /// </summary>
        public sealed record Startup : ITelemetryEvent
        {
            /// <inheritdoc />
            public string EventName => "app.startup";

            /// <inheritdoc />
            public object Payload => this;
        }

        /// <summary>
        /// Emitted when the app shuts down. No payload fields.
        /// </summary>
        public sealed record Shutdown : ITelemetryEvent
        {
            /// <inheritdoc />
            public string EventName => "app.shutdown";

            /// <inheritdoc />
            public object Payload => this;
        }

        /// <summary>
        /// Emitted when the background services have been started. No payload fields.
        /// </summary>
        public sealed record BackgroundServicesStarted : ITelemetryEvent
        {
            /// <inheritdoc />
            public string EventName => "app.background_services_started";

            /// <inheritdoc />
            public object Payload => this;
        }

        /// <summary>
        /// Reports the outcome of repairing news services, as counts only.
        /// </summary>
        /// <param name="Fixed">Count of services that were fixed.</param>
        /// <param name="Failed">Count of services that could not be fixed.</param>
        /// <param name="PendingRestart">Count of services whose fix takes effect after a restart.</param>
        public sealed record NewsServiceFixed(int Fixed, int Failed, int PendingRestart) : ITelemetryEvent
        {
            /// <inheritdoc />
            public string EventName => "portable.news_service_fixed";

            /// <inheritdoc />
            public object Payload => this;
        }
    }

    /// <summary>
    /// Navigation-family events.
    /// </summary>
    public static class Nav
    {
        /// <summary>
        /// The user clicked a sidebar item; the <c>Page</c> string is the dashboard's pivot.
        /// </summary>
        public sealed record PageClicked(string Page) : ITelemetryEvent
        {
            /// <inheritdoc />
            public string EventName => "nav.page_clicked";

            /// <inheritdoc />
            public object Payload => this;
        }
    }
}
