/*
 * Declares seams for writing a shortcut file that points at a target path.
 */
namespace RalsaVex.Desktop.Services;

internal interface IBootstrapperShortcutInstaller
{
    Task InstallAsync(string shortcutPath, string targetPath, CancellationToken cancellationToken);
}

internal interface IShellLinkFileFactory
{
    void Create(string path, string targetPath);
}
