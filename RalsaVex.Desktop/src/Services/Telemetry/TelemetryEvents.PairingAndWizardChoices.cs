/*
 * Defines telemetry event records for browser pairing, email verification and install wizard
 * choices, nested in partial classes that group them by area. Every record implements
 * ITelemetryEvent with a fixed dotted event name and returns itself as the payload, so whatever
 * positional values a record declares travel as its data.
 */
namespace RalsaVex.Desktop.Services.Telemetry;

public static partial class TelemetryEvents
{
    public static partial class Auth
    {
        /// <summary>
        /// Rejected and expired outcomes declare no positional values and are told apart only by
        /// their event names.
        /// </summary>
        public sealed record BrowserPairingRejected : ITelemetryEvent { public string EventName => "auth.browser_pairing.rejected"; public object? Payload => this; }
        public sealed record BrowserPairingExpired : ITelemetryEvent { public string EventName => "auth.browser_pairing.expired"; public object? Payload => this; }
        /// <summary>
        /// ErrorCode is taken as given, with no check on format or null.
        /// </summary>
        public sealed record BrowserPairingNetworkError(string ErrorCode) : ITelemetryEvent { public string EventName => "auth.browser_pairing.network_error"; public object? Payload => this; }

        /// <summary>
        /// The email gate events share the "auth.email_verify." name prefix, including
        /// EmailGateSignedOut, whose event name ends in "signed_out".
        /// </summary>
        public sealed record EmailVerifyGateShown : ITelemetryEvent { public string EventName => "auth.email_verify.gate_shown"; public object? Payload => this; }
        public sealed record EmailVerifyCodeRequested : ITelemetryEvent { public string EventName => "auth.email_verify.code_requested"; public object? Payload => this; }
        public sealed record EmailVerifyCodeResent : ITelemetryEvent { public string EventName => "auth.email_verify.code_resent"; public object? Payload => this; }
        public sealed record EmailVerifySuccess : ITelemetryEvent { public string EventName => "auth.email_verify.success"; public object? Payload => this; }
        public sealed record EmailVerifyFailed(string ErrorCode) : ITelemetryEvent { public string EventName => "auth.email_verify.failed"; public object? Payload => this; }
        public sealed record EmailGateSignedOut : ITelemetryEvent { public string EventName => "auth.email_verify.signed_out"; public object? Payload => this; }
    }

    public static partial class Install
    {
        /// <summary>
        /// ProductId and Mode are free strings, so the set of allowed modes is not enforced here.
        /// </summary>
        public sealed record ModeSelected(string ProductId, string Mode) : ITelemetryEvent { public string EventName => "install.mode_selected"; public object? Payload => this; }
        public sealed record DemoLicenseObtained(string ProductId) : ITelemetryEvent { public string EventName => "install.demo_license_obtained"; public object? Payload => this; }
        public sealed record EntrySelected(string ProductId, string Entry) : ITelemetryEvent { public string EventName => "install.entry_selected"; public object? Payload => this; }
        public sealed partial record PlatformSelected(string ProductId, string Platform) : ITelemetryEvent { public string EventName => "install.platform_selected"; public object? Payload => this; }
    }
}
