namespace RalsaVex.Desktop.Services.Telemetry;

/// <summary>
/// Catalogue of the <see cref="ITelemetryEvent"/> records the update and
/// product-page flows emit.
/// </summary>
/// <remarks>
/// Naming convention: <c>namespace.snake_case_event</c>.
/// </remarks>
public static partial class TelemetryEvents
{
    /// <summary>
    /// Self-update lifecycle events.
    /// </summary>
    public static partial class SelfUpdate
    {
        /// <summary>
        /// Describes the launch: whether the running install is the canonical
        /// one and whether a staged update is present.
        /// </summary>
        public sealed record LaunchContext(bool Canonical, bool HasStaged) : ITelemetryEvent
        {
            /// <summary>
            /// Event names are the stable key downstream consumers group by; renaming one splits
            /// its history, so change a name only together with everything that reads it.
            /// </summary>
            public string EventName => "self_update.launch_context";
            /// <summary>
            /// Payload is the record itself, so every positional property of this record is
            /// serialized under the event's fields; adding or renaming a parameter changes the
            /// emitted schema.
            /// </summary>
            public object Payload => this;
        }

        /// <summary>
        /// Emitted for an update check. Carries the decision, the offered and
        /// running versions, the metered-connection state, the download size
        /// in MB and the failure reason, if any.
        /// </summary>
        public sealed record Check(
            string Decision,
            string OfferedVersion,
            string RunningVersion,
            string MeteredState,
            int SizeMb,
            string FailureReason) : ITelemetryEvent
        {
            /// <summary>
            /// Decision, MeteredState and FailureReason are free strings, so the set of values sent
            /// is fixed only by the callers that build this record.
            /// </summary>
            public string EventName => "self_update.check";
            /// <summary>
            /// SizeMb is whole megabytes in an int; a size below one MB is sent as whatever whole
            /// number the caller computes, possibly zero.
            /// </summary>
            public object Payload => this;
        }

        /// <summary>
        /// Emitted when an update has been staged. Captures the offered
        /// version, the staged size, and how long the download took.
        /// </summary>
        public sealed record Staged(
            string OfferedVersion,
            int SizeMb,
            int DurationSeconds) : ITelemetryEvent
        {
            /// <summary>
            /// SizeMb and DurationSeconds together give throughput; for example 120 MB staged in 60
            /// seconds is 2 MB per second, and a zero duration makes that ratio undefined.
            /// </summary>
            public string EventName => "self_update.staged";
            public object Payload => this;
        }

        /// <summary>
        /// Emitted when a staged update has been applied.
        /// </summary>
        public sealed record Applied(
            string FromVersion,
            string ToVersion,
            string Direction,
            int ElapsedMs) : ITelemetryEvent
        {
            /// <summary>
            /// ElapsedMs is in milliseconds while Staged reports seconds, so durations from the two
            /// events need converting before they are compared.
            /// </summary>
            public string EventName => "self_update.applied";
            public object Payload => this;
        }

        /// <summary>
        /// Emitted when applying a staged update failed.
        /// <paramref name="RolledBack"/> tells whether the previous install
        /// was restored.
        /// </summary>
        public sealed record ApplyFailed(
            string FromVersion,
            string ToVersion,
            string Reason,
            bool RolledBack) : ITelemetryEvent
        {
            public string EventName => "self_update.apply_failed";
            public object Payload => this;
        }
    }

    /// <summary>
    /// Product-page events.
    /// </summary>
    public static partial class Product
    {
        /// <summary>
        /// Emitted when the user opens a product page.
        /// </summary>
        public sealed record ProductPageClicked(string ProductId) : ITelemetryEvent
        {
            public string EventName => "product.product_page_clicked";
            public object Payload => this;
        }

        /// <summary>
        /// Emitted when the user closes a previously-opened description
        /// page. <paramref name="DwellSeconds"/> is the time the user spent
        /// on the page.
        /// </summary>
        public sealed record DescriptionClosed(
            string ProductId,
            int DwellSeconds) : ITelemetryEvent
        {
            /// <summary>
            /// DwellSeconds is an int, so a dwell shorter than a second is sent as whatever whole
            /// number the caller computes.
            /// </summary>
            public string EventName => "product.description_closed";
            public object Payload => this;
        }
    }
}
