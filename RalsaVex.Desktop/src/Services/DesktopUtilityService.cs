namespace RalsaVex.Desktop.Services;

/// <summary>
/// The desktop helper step of a classic install. No helper file ships with this source, so the
/// step only records that there was nothing to place.
/// </summary>
public sealed class DesktopUtilityService
{
    public void EnsureDesktopHelper()
    {
        AppLogger.Instance.Info("Desktop helper: none included in this build; nothing placed on the Desktop.");
    }
}
