namespace RalsaVex.Desktop.Services;

/// <summary>
/// Fixed installer configuration: update manifest location and folder names.
/// </summary>
public static class InstallerConfig
{
    /// <summary>
    /// Location of the stable-channel release manifest that update checks read.
    /// </summary>
    public const string ManifestUrl = UrlConfig.ManifestUrl;

    /// <summary>
    /// Company folder name; the app folder name sits beside it.
    /// </summary>
    public const string CompanyFolderName = "RalsaVex";

    public const string AppFolderName = "Installer";
}
