namespace RalsaVex.Desktop.Services;

/// <summary>Screen state of the partner live-account flow.</summary>
public enum LiveIbUiState
{
    /// <summary>The user enters the account number.</summary>
    Input,

    /// <summary>The request is under review.</summary>
    Waiting,

    /// <summary>The request was approved.</summary>
    Approved,

    /// <summary>The request was rejected.</summary>
    Rejected
}
