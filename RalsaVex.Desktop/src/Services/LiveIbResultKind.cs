namespace RalsaVex.Desktop.Services;

/// <summary>Normalised result from API and polling for the partner live-account screen.</summary>
public enum LiveIbResultKind
{
    /// <summary>Pending manual review (poll again).</summary>
    Pending,

    /// <summary>Approved.</summary>
    Approved,

    /// <summary>Rejected; show reason and allow resubmit.</summary>
    Rejected,

    /// <summary>No verification record yet.</summary>
    None,

    /// <summary>Account number failed validation on submit.</summary>
    InvalidAccount,

    /// <summary>Not signed in or session expired.</summary>
    Unauthorized,

    /// <summary>Throttled; user should retry later.</summary>
    RateLimited,

    /// <summary>Product is not eligible for this path.</summary>
    NotEligibleProduct,

    /// <summary>Network or other transport failure.</summary>
    Network
}
