namespace RalsaVex.Desktop.Services.Telemetry;

/// <summary>
/// Strongly-typed declarations of every telemetry event the desktop app emits.
/// Adding a new event = adding a new record. No string literals scattered
/// through ViewModels.
///
/// Naming convention:
///   `install.*`         — during the Install flow (pre-activate / activate)
///   `strategy_tester.*` — STEP 3 metadata fill + Strategy Tester setup
///
/// Every event class is `sealed record` so value-equality is free and
/// Payload destructuring stays trivial.
/// </summary>
public static partial class TelemetryEvents
{
    // ── Install flow ──────────────────────────────────────────────────────
    public static partial class Install
    {
        public sealed record Mt4Interest(string ProductId, string Action) : ITelemetryEvent
        {
            /// <summary>
            /// Event names are fixed strings under the install prefix; changing one starts a new
            /// event series instead of continuing the old one.
            /// </summary>
            public string EventName => "install.mt4_interest";
            /// <summary>
            /// Payload is the record itself, so every positional parameter becomes a payload field;
            /// renaming or reordering a parameter changes what is sent.
            /// </summary>
            public object Payload => this;
        }

        public sealed record DemoPathChosen(string ProductId, string Path) : ITelemetryEvent
        {
            public string EventName => "install.demo_path_chosen";
            public object Payload => this;
        }

        public sealed record ActivationShown(string ProductId, bool HasLicense, bool SignedIn) : ITelemetryEvent
        {
            public string EventName => "install.activation_shown";
            public object Payload => this;
        }

        public sealed record ActivationPathChosen(string ProductId, string Path) : ITelemetryEvent
        {
            public string EventName => "install.activation_path_chosen";
            public object Payload => this;
        }

        public sealed record BuyPackagesShown(string ProductId, int Count, bool HasPersonalOffer) : ITelemetryEvent
        {
            public string EventName => "install.buy_packages_shown";
            public object Payload => this;
        }

        /// <summary>
        /// PriceCents is a whole number of cents, so 19.99 is sent as 1999 and no floating-point
        /// rounding enters the payload.
        /// </summary>
        public sealed record BuyOpened(string ProductId, int PackageId, int PriceCents) : ITelemetryEvent
        {
            public string EventName => "install.buy_opened";
            public object Payload => this;
        }

        /// <summary>
        /// WaitSeconds and Found record how long the refresh waited and whether a licence turned
        /// up; Auto separates automatic refreshes from manual ones.
        /// </summary>
        public sealed record LicensesRefreshedAfterBuy(string ProductId, bool Auto, int WaitSeconds, bool Found) : ITelemetryEvent
        {
            public string EventName => "install.licenses_refreshed_after_buy";
            public object Payload => this;
        }
    }
}
