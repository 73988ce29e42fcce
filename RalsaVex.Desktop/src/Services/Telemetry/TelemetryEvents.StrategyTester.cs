namespace RalsaVex.Desktop.Services.Telemetry;

/// <summary>
/// Константы имён событий и record-обёртки payload-ов.
/// </summary>
public static partial class TelemetryEvents
{
    public static partial class StrategyTester
    {
        /// <summary>Пользователь открыл страницу Тестирование (каждый раз).</summary>
        public sealed partial record PageShown() : ITelemetryEvent
        {
            /// <summary>
            /// EventName is a fixed string per record type, so renaming it starts a new event
            /// series in the collected data; keep the "strategy_tester." prefix shared by every
            /// event here.
            /// </summary>
            public string EventName => "strategy_tester.page_shown";
            /// <summary>
            /// Payload returns the record itself, so every positional parameter becomes a payload
            /// field; adding, renaming or removing a parameter changes the shape of the sent event.
            /// </summary>
            public object Payload => this;
        }

        /// <summary>
        /// Архивы успешно загружены. Count + суммарный размер в MB.
        /// </summary>
        public sealed record ArchivesLoaded(int Count, long TotalSizeMb) : ITelemetryEvent
        {
            /// <summary>
            /// Sizes here are whole megabytes in a long, so archives under one megabyte count as
            /// zero unless the caller rounds up.
            /// </summary>
            public string EventName => "strategy_tester.archives_loaded";
            public object Payload => this;
        }

        public sealed record ArchivesLoadFailed(string ErrorCode) : ITelemetryEvent
        {
            public string EventName => "strategy_tester.archives_load_failed";
            /// <summary>
            /// ErrorCode is sent as is, so pass a short code rather than an exception message.
            /// </summary>
            public object Payload => this;
        }

        public sealed record ArchiveSelectAll(int Count) : ITelemetryEvent
        {
            public string EventName => "strategy_tester.archive_select_all";
            public object Payload => this;
        }

        /// <summary>Пользователь нажал «Скачать выбранные».</summary>
        public sealed record ArchiveDownloadStarted(int SelectedCount, long TotalSizeMb) : ITelemetryEvent
        {
            public string EventName => "strategy_tester.archive_download_started";
            public object Payload => this;
        }

        /// <summary>
        /// Sent once per archive, so a batch of three selected archives yields three of these after
        /// one ArchiveDownloadStarted.
        /// </summary>
        public sealed record ArchiveDownloaded(string ArchiveName, long SizeMb) : ITelemetryEvent
        {
            public string EventName => "strategy_tester.archive_downloaded";
            public object Payload => this;
        }

        public sealed record ArchiveDownloadFailed(string ArchiveName, string ErrorCode) : ITelemetryEvent
        {
            public string EventName => "strategy_tester.archive_download_failed";
            public object Payload => this;
        }

        public sealed record AutoDownloadToggled(bool Enabled) : ITelemetryEvent
        {
            public string EventName => "strategy_tester.auto_download_toggled";
            public object Payload => this;
        }

        public sealed record AutoSync(string Reason, int NewCount, long TotalMb) : ITelemetryEvent
        {
            public string EventName => "strategy_tester.auto_sync";
            public object Payload => this;
        }

        public sealed record SetsLoaded(int Count) : ITelemetryEvent
        {
            public string EventName => "strategy_tester.sets_loaded";
            public object Payload => this;
        }

        /// <summary>
        /// Пользователь запустил установку наборов. Payload:
        /// SelectedCount, ExpertName, TerminalHashShort.
        /// </summary>
        public sealed partial record SetsInstallStarted(int SelectedCount, string ExpertName, string TerminalHashShort) : ITelemetryEvent
        {
            public string EventName => "strategy_tester.sets_install_started";
            /// <summary>
            /// Payload is this record, so ExpertName and TerminalHashShort are sent in the event.
            /// Only a short terminal hash is sent; the field name is shared with SetsInstalled so
            /// the start and success events can be paired.
            /// </summary>
            public object Payload => this;
        }
    }
}
