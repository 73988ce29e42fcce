namespace RalsaVex.Desktop.Services;

/// <summary>
/// Outcome of checking a DLL. Only Ours runs; Impersonation must never be opened; Unreadable is
/// refused.
/// </summary>
public enum Verdict
{
    /// <summary>Publisher's own DLL → runs.</summary>
    Ours,

    /// <summary>Ours, but not for business use.</summary>
    OursNotForBusiness,

    /// <summary>Not the publisher's DLL.</summary>
    NotOurs,

    /// <summary>Presents itself as ours but is forged — never open.</summary>
    Impersonation,

    /// <summary>Could not be read → refused.</summary>
    Unreadable
}
