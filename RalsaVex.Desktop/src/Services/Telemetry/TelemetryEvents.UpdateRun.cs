namespace RalsaVex.Desktop.Services.Telemetry;

/// <summary>
/// 自更新与产品更新相关事件的载荷定义。
/// 载荷为 record,禁止携带 Token / Authorization 等敏感字段。
/// </summary>
public static partial class TelemetryEvents
{
    /// <summary>自更新事件。</summary>
    public static partial class SelfUpdate
    {
        /// <summary>已暂存更新被丢弃(暂存包缺失/损坏)。</summary>
        /// <param name="Reason">丢弃原因。</param>
        public sealed partial record StagedDiscarded(string Reason) : ITelemetryEvent
        {
            /// <summary>事件名。</summary>
            public string EventName => "self_update.staged_discarded";
            /// <summary>载荷。</summary>
            public object Payload => this;
        }

        /// <summary>自更新重启失败。</summary>
        /// <param name="ToVersion">目标版本。</param>
        public sealed record RelaunchFailed(string ToVersion) : ITelemetryEvent
        {
            /// <summary>事件名。</summary>
            public string EventName => "self_update.relaunch_failed";
            /// <summary>载荷。</summary>
            public object Payload => this;
        }
    }

    /// <summary>产品更新事件。</summary>
    public static partial class Update
    {
        /// <summary>弹窗展示的单个产品条目(随弹窗事件一并上报)。</summary>
        /// <param name="ProductId">产品 id。</param>
        /// <param name="FromVersion">当前版本。</param>
        /// <param name="ToVersion">目标版本。</param>
        public sealed record OfferedItem(string ProductId, string FromVersion, string ToVersion);

        /// <summary>更新弹窗展示。</summary>
        /// <param name="ProductCount">产品数量。</param>
        /// <param name="ProductIds">产品 id 列表。</param>
        /// <param name="Items">弹窗展示的条目列表(产品 id -> 当前版 -> 目标版)。</param>
        /// <param name="OfferSeq">本次弹窗序号。</param>
        public sealed record PopupShown(int ProductCount, string[] ProductIds, IReadOnlyList<OfferedItem> Items, int OfferSeq) : ITelemetryEvent
        {
            /// <summary>事件名。</summary>
            public string EventName => "update.popup_shown";
            /// <summary>载荷。</summary>
            public object Payload => this;
        }

        /// <summary>用户确认“全部更新”。</summary>
        /// <param name="ProductCount">产品数量。</param>
        public sealed record UpdateAllStarted(int ProductCount) : ITelemetryEvent
        {
            /// <summary>事件名。</summary>
            public string EventName => "update.update_all_started";
            /// <summary>载荷。</summary>
            public object Payload => this;
        }

        /// <summary>单个产品开始更新。</summary>
        /// <param name="ProductId">产品 id。</param>
        /// <param name="FromVersion">当前版本。</param>
        /// <param name="ToVersion">目标版本。</param>
        public sealed record ProductStarted(string ProductId, string FromVersion, string ToVersion) : ITelemetryEvent
        {
            /// <summary>事件名。</summary>
            public string EventName => "update.product_started";
            /// <summary>载荷。</summary>
            public object Payload => this;
        }

        /// <summary>单个产品成功更新。</summary>
        /// <param name="ProductId">产品 id。</param>
        /// <param name="FromVersion">原版本。</param>
        /// <param name="ToVersion">目标版本。</param>
        /// <param name="ClassicAttempted">ZIP/EXE 流式更新尝试次数。</param>
        /// <param name="ClassicVerified">ZIP/EXE 校验验证次数。</param>
        /// <param name="ClassicFailed">ZIP/EXE 失败次数。</param>
        /// <param name="PortableAttempted">便携 delta 尝试次数。</param>
        /// <param name="PortableUpdated">便携 delta 真正生成新内容次数。</param>
        /// <param name="PortableFailed">便携 delta 失败次数。</param>
        public sealed record ProductSucceeded(string ProductId, string FromVersion, string ToVersion, int ClassicAttempted, int ClassicVerified, int ClassicFailed, int PortableAttempted, int PortableUpdated, int PortableFailed) : ITelemetryEvent
        {
            /// <summary>事件名。</summary>
            public string EventName => "update.product_succeeded";
            /// <summary>载荷。</summary>
            public object Payload => this;
        }
    }
}
