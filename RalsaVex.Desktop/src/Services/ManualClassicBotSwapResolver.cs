using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Why a deployment write was blocked.
/// </summary>
internal enum DeploymentBlockReason
{
    /// <summary>Unclassified block — falls back to the generic retry hint.</summary>
    Unknown = 0,
    /// <summary>File is locked by another process.</summary>
    Locked,
    /// <summary>Access denied — the app lacks write permission on this path.</summary>
    AccessDenied
}
/// <summary>
/// Whether a target portable install is present on disk.
/// </summary>
public enum PortableInstallPresence
{
    /// <summary>Target portable install exists and is complete.</summary>
    Present,
    /// <summary>Target portable install does not exist on disk.</summary>
    Missing,
    /// <summary>Target portable install directory exists but is missing one or more required files.</summary>
    Incomplete
}
