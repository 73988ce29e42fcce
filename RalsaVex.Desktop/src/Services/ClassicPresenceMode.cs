namespace RalsaVex.Desktop.Services;

/// <summary>How the presence of a Classic install is decided.</summary>
public enum ClassicPresenceMode
{
    /// <summary>Classic counts as present only when discovered.</summary>
    RequireDiscovered,

    /// <summary>Classic is assumed present when discovery found nothing.</summary>
    AssumeWhenDiscoveryEmpty
}
