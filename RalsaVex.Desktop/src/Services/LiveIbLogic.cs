namespace RalsaVex.Desktop.Services;

/// <summary>UI state of the request flow: the credential step is hidden by default and opens only
/// after approval. Kept free of WPF so the mapping below can be tested without a UI thread.</summary>
public enum LiveIbUiState
{
    /// <summary>Input (and submit when there is no request yet).</summary>
    Input,
    /// <summary>Request sent, waiting for the admin.</summary>
    Waiting,
    /// <summary>Credential panel open, filled automatically.</summary>
    Approved,
    /// <summary>Rejected: the account has not been activated.</summary>
    Rejected
}

/// <summary>Pure logic for the Live IB flow.</summary>
public static class LiveIbLogic
{
    /// <summary>Account number used by the backend unique key: the user's IB account. Whitespace is removed; must be a non-empty digit string.</summary>
    public static string? NormalizeAccountLogin(string? raw)
    {
        if (raw is null) return null;
        // Spaces inside the number are removed, so "12 345" becomes "12345".
        var compact = new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Only ASCII digits are accepted; other Unicode digits are rejected.
        if (compact.Length == 0 || !compact.All(c => c is >= '0' and <= '9'))
            return null;
        return compact;
    }

    /// <summary>
    /// None, errors and every other kind return to Input, so the user can submit again.
    /// </summary>
    public static LiveIbUiState ToUiState(LiveIbResultKind kind) => kind switch
    {
        LiveIbResultKind.Pending => LiveIbUiState.Waiting,
        LiveIbResultKind.Approved => LiveIbUiState.Approved,
        LiveIbResultKind.Rejected => LiveIbUiState.Rejected,
        _ => LiveIbUiState.Input
    };

    /// <summary>
    /// NotEligibleProduct shows the same text as Network; Pending, Approved, Rejected and None
    /// return null because they have no error.
    /// </summary>
    public static string? ErrorText(LiveIbResultKind kind) => kind switch
    {
        LiveIbResultKind.InvalidAccount => LiveIbTexts.InvalidInput,
        LiveIbResultKind.Unauthorized => LiveIbTexts.SessionExpired,
        LiveIbResultKind.RateLimited => LiveIbTexts.RateLimited,
        LiveIbResultKind.NotEligibleProduct => LiveIbTexts.NetworkError,
        LiveIbResultKind.Network => LiveIbTexts.NetworkError,
        _ => null
    };
}
