namespace RalsaVex.Desktop.Services;

/// <summary>Kind of a contact candidate.</summary>
public enum CandidateKind
{
    /// <summary>Not recognised.</summary>
    Unknown,

    /// <summary>A Telegram handle.</summary>
    TelegramHandle,

    /// <summary>An e-mail address.</summary>
    Email,

    /// <summary>A website.</summary>
    Website
}
