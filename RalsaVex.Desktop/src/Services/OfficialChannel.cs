namespace RalsaVex.Desktop.Services;

/// <summary>Which official channel a contact belongs to.</summary>
public enum OfficialChannel
{
    /// <summary>Not an official channel.</summary>
    None,

    /// <summary>The official Telegram bot.</summary>
    TelegramBot,

    /// <summary>The official Telegram channel.</summary>
    TelegramChannel,

    /// <summary>The support e-mail.</summary>
    SupportEmail,

    /// <summary>The licensing contact.</summary>
    Licensing,

    /// <summary>Owned, but not used for business.</summary>
    OwnedNonBusiness
}
