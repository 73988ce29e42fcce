/*
 * Declares the auth telemetry events as records that implement ITelemetryEvent. Each record pairs
 * a fixed dotted EventName with a Payload that is the record itself, so its positional parameters
 * are the data that travels with the event. Events in the web authorization flow share the
 * auth.browser_pairing prefix, so they can be grouped apart from in-app login events.
 */
namespace RalsaVex.Desktop.Services.Telemetry;

/// <summary>
/// 离散事件的强类型载荷.
/// 加新事件请按 World/Auth/Plans/... 分命名空间, 并在此处登记.
/// </summary>
public static partial class TelemetryEvents
{
    public static partial class Auth
    {
        /// <summary>登录 WebView2 打开, 用户进入登录流程.</summary>
        public sealed record LoginViewed(string Entry) : ITelemetryEvent
        {
            public string EventName => "auth.login_viewed";
            /// <summary>
            /// The record is its own payload, so Entry is the only field sent; keeping its values
            /// the same as LoginClosed.Entry lets views and closes be matched.
            /// </summary>
            public object Payload => this;
        }

        /// <summary>登录 WebView2 关闭, 无论成功失败. 用于诊断"用户没登上去为啥不登了".</summary>
        /// <param name="Entry">进入方式, 与 LoginViewed.Entry 一致.</param>
        /// <param name="MethodLast">关闭前最后一次尝试的登录方式 ("email"/"google"/"wechat"/"none").</param>
        /// <param name="Via">关闭方式: "completed" (登录成功) / "cancel_button" / "esc_key" / "alt_f4" / "window_close".</param>
        public sealed record LoginClosed(string Entry, string MethodLast, string Via) : ITelemetryEvent
        {
            /// <summary>
            /// Via separates "completed" from the four ways of abandoning the login, so closes that
            /// have no matching SignedIn can be counted by route.
            /// </summary>
            public string EventName => "auth.login_closed";
            public object Payload => this;
        }

        /// <summary>桌面端完成登录 (邮箱 / Google / 微信).</summary>
        public sealed record SignedIn(string Entry, string Method, bool NewAccount) : ITelemetryEvent
        {
            public string EventName => "auth.signed_in";
            /// <summary>
            /// NewAccount lets first sign-ins be told apart from returning users under one event
            /// name.
            /// </summary>
            public object Payload => this;
        }

        /// <summary>请求发送邮箱验证码.</summary>
        public sealed record EmailCodeSent(bool Resend) : ITelemetryEvent
        {
            /// <summary>
            /// Resend is the only field, so first requests and repeat requests are counted by its
            /// value.
            /// </summary>
            public string EventName => "auth.email_code_sent";
            public object Payload => this;
        }

        /// <summary>开始网页授权配对.</summary>
        public sealed record BrowserPairingStarted(string Mode = "website") : ITelemetryEvent
        {
            /// <summary>
            /// Mode defaults to "website", so constructing the record without an argument still
            /// sends that value.
            /// </summary>
            public string EventName => "auth.browser_pairing.started";
            public object Payload => this;
        }

        /// <summary>使用系统默认浏览器打开网页授权页.</summary>
        public sealed record BrowserOpenedDefault : ITelemetryEvent
        {
            /// <summary>
            /// With no positional parameters the payload carries no fields, so the event name alone
            /// is the signal.
            /// </summary>
            public string EventName => "auth.browser_pairing.opened_default";
            public object Payload => this;
        }

        /// <summary>使用指定浏览器打开网页授权页, 不写入全局默认浏览器.</summary>
        public sealed record BrowserOpenedSpecific(string BrowserId) : ITelemetryEvent
        {
            public string EventName => "auth.browser_pairing.opened_specific";
            /// <summary>
            /// BrowserId is the one field that separates this event from opened_default, whose
            /// payload is empty.
            /// </summary>
            public object Payload => this;
        }

        /// <summary>桌面端展示网页授权二维码.</summary>
        public sealed record QrShown : ITelemetryEvent
        {
            public string EventName => "auth.browser_pairing.qr_shown";
            public object Payload => this;
        }

        /// <summary>复制虚拟授权码或确认码.</summary>
        public sealed record CodeCopied : ITelemetryEvent
        {
            public string EventName => "auth.browser_pairing.code_copied";
            public object Payload => this;
        }

        /// <summary>复制网页授权链接.</summary>
        public sealed record UrlCopied : ITelemetryEvent
        {
            public string EventName => "auth.browser_pairing.url_copied";
            public object Payload => this;
        }

        /// <summary>网页授权配对已成功换取桌端凭据.</summary>
        public sealed partial record BrowserPairingConsumed : ITelemetryEvent
        {
            public string EventName => "auth.browser_pairing.consumed";
            public object Payload => this;
        }

        /// <summary>登录失败. Reason 必须是 Core 走的稳定错误码（invalid_code、code_expired、no_account、
        /// user_disabled、signin_locked、WechatLoginInProgress、LoginCanceled 等），
        /// 严禁把原始异常文本 / 用户输入 / token 写进去。</summary>
        public sealed record LoginFailed(string Reason) : ITelemetryEvent
        {
            /// <summary>
            /// Because the payload is the record itself, Reason is sent exactly as the caller
            /// passes it.
            /// </summary>
            public string EventName => "auth.login_failed";
            public object Payload => this;
        }
    }
}
