/*
 * Defines the update-related telemetry events as immutable records nested in the partial static
 * class TelemetryEvents.Update. Each record implements ITelemetryEvent with a fixed dotted event
 * name and returns itself as the payload, so its positional properties are the payload fields.
 */
using RalsaVex.Desktop.Services.Telemetry;

namespace RalsaVex.Desktop.Services.Telemetry;

/// <summary>
/// 收口所有埋点事件定义。事件名稱遵守「包含生命週期 verb + 必帶識別符」紀律。
///
/// 鐵律：新增事件時必須走 <see cref="ITelemetryEvent"/> 介面，禁止直接構造 TelemetryEnvelope 字符串。
/// </summary>
public static partial class TelemetryEvents
{
    /// <summary>自動更新 / MT5 探測 / 資源寫入相關事件。</summary>
    public static partial class Update
    {
        public sealed partial record ProductFailed(
            string ProductId,
            string Reason,
            string Stage,
            string FromVersion = "",
            string ToVersion = "",
            string? ExceptionType = null,
            string? ExceptionMessage = null)
            : ITelemetryEvent
        {
            /// <summary>
            /// FromVersion and ToVersion default to empty strings, while ExceptionType and
            /// ExceptionMessage default to null, so callers may leave them out when no versions or
            /// exception apply.
            /// </summary>
            public string EventName => "update.product_failed";
            /// <summary>
            /// Returning the record itself means every positional property, including any left at
            /// its default, is part of the payload object.
            /// </summary>
            public object Payload => this;
        }

        public sealed record RegistryPruned(
            string ProductId,
            string TerminalHashShort,
            string Reason,
            int TerminalsDiscovered)
            : ITelemetryEvent
        {
            public string EventName => "update.registry_pruned";
            public object Payload => this;
        }

        /// <summary>
        /// Unlike RegistryPruned, this event carries no product or terminal identifier, only the
        /// reason and the discovered-terminal count.
        /// </summary>
        public sealed record PruneSkipped(string Reason, int TerminalsDiscovered) : ITelemetryEvent
        {
            public string EventName => "update.prune_skipped";
            public object Payload => this;
        }

        /// <summary>
        /// The two counts are independent ints, and nothing here enforces that SuccessCount is at
        /// most TotalCount.
        /// </summary>
        public sealed record UpdateAllCompleted(int SuccessCount, int TotalCount) : ITelemetryEvent
        {
            public string EventName => "update.update_all_completed";
            public object Payload => this;
        }

        public sealed record UpdateAllCancelled(int CancelledCount) : ITelemetryEvent
        {
            public string EventName => "update.update_all_cancelled";
            public object Payload => this;
        }

        public sealed record Mt5ForceClosed(int TerminalCount) : ITelemetryEvent
        {
            public string EventName => "update.mt5_force_closed";
            public object Payload => this;
        }

        public sealed record AdminBotSwapStarted(string BotName) : ITelemetryEvent
        {
            /// <summary>
            /// The admin bot swap events share the prefix "update.admin_bot_swap." with a lifecycle
            /// suffix of started, succeeded or failed, rather than the single underscore-joined
            /// names used above.
            /// </summary>
            public string EventName => "update.admin_bot_swap.started";
            public object Payload => this;
        }

        public sealed record AdminBotSwapSucceeded(string BotName) : ITelemetryEvent
        {
            public string EventName => "update.admin_bot_swap.succeeded";
            public object Payload => this;
        }

        /// <summary>
        /// An admin bot swap could not be completed. No PII in the payload — only the bot name
        /// and whether a hash mismatch was the cause.
        /// </summary>
        public sealed partial record AdminBotSwapFailed(string BotName, bool HashMismatch) : ITelemetryEvent
        {
            public string EventName => "update.admin_bot_swap.failed";
            public object Payload => this;
        }
    }
}
