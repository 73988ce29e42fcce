namespace RalsaVex.Desktop.Services.Telemetry;

// ============================================================
// 텔레메트리 이벤트 정의
//
// 각 이벤트는 EventName과 payload(레코드 자신)를 노출한다.
// ============================================================
public static partial class TelemetryEvents
{
    // AI 모델 설치 이벤트
    public static class AiModel
    {
        /// <summary>AI 모델 설치 시작</summary>
        public sealed record InstallStarted : ITelemetryEvent
        {
            /// <summary>
            /// The event name is the identity the telemetry sink sees, so renaming it splits one
            /// event into two series. Names follow "area.action" in lower snake case.
            /// </summary>
            public string EventName => "ai_model.install_started";
            /// <summary>
            /// Payload returns the record itself, so every positional property becomes a payload
            /// field. Adding, renaming or removing a parameter changes what is reported.
            /// </summary>
            public object Payload => this;
        }

        /// <summary>AI 모델 설치 완료</summary>
        public sealed record InstallCompleted(
            string DateRangeMin,
            string DateRangeMax
        ) : ITelemetryEvent
        {
            /// <summary>
            /// DateRangeMin and DateRangeMax are strings, so their format is whatever the caller
            /// passes in. Nothing here parses or checks it.
            /// </summary>
            public string EventName => "ai_model.install_completed";
            public object Payload => this;
        }

        /// <summary>AI 모델 설치 실패</summary>
        public sealed record InstallFailed(
            string ErrorCode
        ) : ITelemetryEvent
        {
            /// <summary>
            /// ErrorCode is reported as given. Keep it a stable code, not free text, so failures
            /// group together.
            /// </summary>
            public string EventName => "ai_model.install_failed";
            public object Payload => this;
        }
    }

    // 세트파일 설치 이벤트
    public static class Sets
    {
        /// <summary>
        /// 세트파일 DOWNLOAD 시작.
        /// </summary>
        public sealed record InstallStarted(
            string ProductId
        ) : ITelemetryEvent
        {
            /// <summary>
            /// These "sets" events cover the set file download. Installing into the strategy tester
            /// is reported separately under the strategy_tester events.
            /// </summary>
            public string EventName => "sets.install_started";
            public object Payload => this;
        }

        /// <summary>세트파일 DOWNLOAD 성공</summary>
        public sealed record InstallCompleted(
            string ProductId,
            int FileCount
        ) : ITelemetryEvent
        {
            public string EventName => "sets.install_completed";
            public object Payload => this;
        }

        /// <summary>세트파일 DOWNLOAD 실패</summary>
        public sealed record InstallFailed(
            string ProductId,
            string ErrorCode
        ) : ITelemetryEvent
        {
            public string EventName => "sets.install_failed";
            public object Payload => this;
        }
    }

    // 전략 테스터 이벤트
    public static partial class StrategyTester
    {
        /// <summary>세트파일 다중 설치 성공</summary>
        public sealed record SetsInstalled(
            int Count,
            string TerminalHashShort
        ) : ITelemetryEvent
        {
            public string EventName => "strategy_tester.sets_installed";
            public object Payload => this;
        }

        /// <summary>기본 설정법 가이드에서 영상 또는 설명서 확인</summary>
        public sealed record GuideOpened(
            string ProductId,
            string GuideType
        ) : ITelemetryEvent
        {
            /// <summary>
            /// GuideType is a free string, so any value the caller sends is reported unchanged.
            /// </summary>
            public string EventName => "strategy_tester.guide_opened";
            public object Payload => this;
        }
    }

    // 공통 상세보기 이벤트
    public static partial class Product
    {
        /// <summary>
        /// Emitted when the user opens a product's description page.
        /// </summary>
        public sealed partial record DescriptionShown(
            string ProductId,
            string OpenedFrom
        ) : ITelemetryEvent
        {
            public string EventName => "product.description_shown";
            public object Payload => this;
        }
    }
}
