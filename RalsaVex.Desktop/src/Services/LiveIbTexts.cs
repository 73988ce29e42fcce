/*
 * Holds the fixed English strings shown on the partner live-account screens: the waiting, approved
 * and rejected messages, input errors, failure notices, and button or progress labels.
 */
namespace RalsaVex.Desktop.Services;

/// <summary>User-facing texts of the partner live-account flow.</summary>
public static class LiveIbTexts
{
    public const string WaitingTitle = "Request received";

    /// <summary>
    /// Shown once a submitted account number is accepted; it tells the user they may close the app
    /// while review continues.
    /// </summary>
    public const string WaitingText = "Thanks — we've received your account number. We usually review requests within 24 hours. You can keep this window open or close the app: your license will appear here once it's approved, and we'll let you know.";

    public const string LongWaitText = "Still under review. You can close the app — we'll let you know when there's an update.";

    public const string ApprovedText = "Your partner license is ready. We've added it to your account — click Next to continue the installation.";

    public const string RejectedText = "We couldn't confirm this account for the partner program. Make sure the account was opened through our partner link, or contact support with your account number and we'll take a look.";

    /// <summary>
    /// Asks for digits only, so it suits input that holds other characters, while EmptyInput covers
    /// a blank field.
    /// </summary>
    public const string InvalidInput = "Please enter the account number using digits only.";

    public const string EmptyInput = "Please enter your live account number.";

    public const string RateLimited = "Too many attempts. Please wait a little and try again.";

    public const string NetworkError = "We couldn't send your request right now. Check your connection and try again.";

    public const string NotSignedIn = "Please sign in to continue.";

    public const string SessionExpired = "Session expired. Please sign in again.";

    public const string CheckAgain = "Check again";

    /// <summary>
    /// The labels ending in an ellipsis stand for work in progress rather than actions the user can
    /// take.
    /// </summary>
    public const string Checking = "Checking…";

    public const string Sending = "Sending…";

    public const string OpenPartnerLink = "Open an account via partner link";

    public const string ContactSupport = "Contact support";
}
