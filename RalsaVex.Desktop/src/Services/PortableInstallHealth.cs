using System.IO;
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Checks whether a portable installation is still present on disk
/// before it is used as a deploy or verify target.
/// </summary>
public static class PortableInstallHealth
{
    public const string TerminalExecutableName = "terminal64.exe";

    /// <summary>
    /// Missing means there is no folder; Incomplete means the folder exists without terminal64.exe.
    /// Null input gives Missing.
    /// </summary>
    public static PortableInstallPresence Probe(PortableInstance? instance)
    {
        var dir = instance?.InstallDir;
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            return PortableInstallPresence.Missing;
        }

        return File.Exists(Path.Combine(dir, TerminalExecutableName))
            ? PortableInstallPresence.Present
            : PortableInstallPresence.Incomplete;
    }

    public static bool IsPresent(PortableInstance? instance)
        => Probe(instance) == PortableInstallPresence.Present;

    /// <summary>
    /// A deploy target that is verifiably present on disk; throws otherwise.
    /// </summary>
    public static Mt5TerminalInstance RequireDeployTarget(PortableInstance? instance)
    {
        var presence = Probe(instance);
        // Anything other than Present throws, and the presence value is passed along so callers
        // can tell missing from incomplete.
        if (presence != PortableInstallPresence.Present)
        {
            throw new PortableInstanceUnavailableException(
                $"The portable installation for {instance?.BrokerLogin} is no longer on disk " +
                $"({presence}). Open Portable Installations to reinstall or remove it; " +
                "its saved settings and licence keys are kept.",
                presence);
        }

        // The non-null assertion holds because Present is returned only for a non-null instance.
        return new Mt5TerminalInstance(instance!.Id, instance.InstallDir, "portable");
    }
}
