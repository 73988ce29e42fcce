namespace RalsaVex.Desktop.Auth;

/// <summary>
/// Selects which web UI the sign-in flow loads.
/// </summary>
public enum BrowserSignIn
{
    /// <summary>Primary site UI.</summary>
    Website,

    /// <summary>Google sign-in.</summary>
    Google
}
