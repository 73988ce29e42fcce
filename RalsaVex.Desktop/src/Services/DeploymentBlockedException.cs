using System.IO;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// An EA file could not be replaced during deployment. Deriving from <see cref="IOException"/> keeps
/// <c>MapIoError</c> working for code that only reads the message; the typed subtype exists for the
/// caller that needs to tell the user something specific instead of a generic error.
/// </summary>
/// <remarks>
/// A common reason an update fails here is that a running terminal holds the file open, and nothing
/// inside this process can release it. Reporting that as a generic error left the user nowhere to go,
/// which read as a frozen installer rather than a blocked step with a way out.
/// </remarks>
internal sealed class DeploymentBlockedException : IOException
{
    /// <summary>
    /// These are the HRESULT forms of Win32 errors 32 and 33, which is what IOException.HResult
    /// carries on Windows.
    /// </summary>
    private const int ERROR_SHARING_VIOLATION = unchecked((int)0x80070020);
    private const int ERROR_LOCK_VIOLATION = unchecked((int)0x80070021);

    internal DeploymentBlockedException(
        string targetPath, DeploymentBlockReason reason, string message, Exception inner)
        : base(message, inner)
    {
        TargetPath = targetPath;
        Reason = reason;
        // Keep the wrapped exception's HResult, which is the truthful one.
        HResult = inner.HResult;
    }

    internal string TargetPath { get; }
    internal DeploymentBlockReason Reason { get; }

    /// <summary>
    /// Decides WHY a deployment failed, not merely what its HResult was. "It is locked" and "it
    /// cannot be written" need different instructions, and only the second one points at a setting
    /// to change.
    /// </summary>
    internal static DeploymentBlockedException Classify(string targetPath, Exception inner)
    {
        // The probe runs after the failure, so the cause it reports is the state at that moment
        // and may differ from when the write failed.
        var reason = Probe(targetPath);
        var name = SafeFileName(targetPath);
        var message = reason switch
        {
            DeploymentBlockReason.Locked =>
                $"MetaTrader 5 is holding '{name}', so it cannot be replaced. Close every MetaTrader 5 terminal and run the update again.",
            DeploymentBlockReason.AccessDenied when IsReadOnly(targetPath) =>
                $"'{name}' is marked read-only, so it cannot be replaced. Clear the read-only attribute on that file and run the update again.",
            DeploymentBlockReason.AccessDenied =>
                $"Windows denied permission to replace '{name}'. Check that your account can write to this MetaTrader 5 data folder.",
            _ => $"'{name}' could not be replaced. If MetaTrader 5 is running, close it and run the update again.",
        };
        return new DeploymentBlockedException(targetPath, reason, message, inner);
    }

    /// <summary>
    /// Probes by opening the existing target for exclusive write access.
    /// </summary>
    private static DeploymentBlockReason Probe(string targetPath)
    {
        try
        {
            using var probe = new FileStream(targetPath, FileMode.Open, FileAccess.Write, FileShare.None);
            // If the file opens now, the original cause is unknown; it may have been released
            // since.
            return DeploymentBlockReason.Unknown;
        }
        catch (IOException ioex) when (ioex.HResult is ERROR_LOCK_VIOLATION or ERROR_SHARING_VIOLATION)
        {
            return DeploymentBlockReason.Locked;
        }
        catch (UnauthorizedAccessException)
        {
            return DeploymentBlockReason.AccessDenied;
        }
        catch
        {
            return DeploymentBlockReason.Unknown;
        }
    }

    private static bool IsReadOnly(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Shows the owning folder as well as the file so the message names one file unambiguously,
    /// without exposing the full path.
    /// </summary>
    private static string SafeFileName(string path)
    {
        try
        {
            var file = Path.GetFileName(path);
            var parent = Path.GetDirectoryName(path);
            var folder = parent is null ? string.Empty : Path.GetFileName(parent);
            // For example, "...\MQL5\Experts\Bot.ex5" becomes "Experts\Bot.ex5".
            return folder.Length > 0 ? Path.Combine(folder, file) : file;
        }
        catch
        {
            return path;
        }
    }
}
