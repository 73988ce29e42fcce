/*
 * Builds a consent question about downloading new AI-data days automatically and shows it as a
 * Yes/No message box, optionally owned by a window. When some days are already missing, it adds
 * their count and approximate size. Only a Yes answer returns true.
 */
using System.Windows;

namespace RalsaVex.Desktop.Services
{
    /// <summary>
    /// Asks the user whether new AI-data days may be downloaded automatically.
    /// </summary>
    public static class AutoDownloadConsent
    {
        /// <summary>
        /// Shows the consent question. Returns true when the user answered Yes.
        /// </summary>
        public static bool Confirm(Window? owner, int pendingCount = 0, long pendingBytes = 0)
        {
            // Integer division by 1048576 gives whole MiB, rounded down: 5,000,000 bytes shows as
            // 4, and anything under 1 MiB shows as 0. The line appears only when pendingCount is
            // positive.
            var pendingLine = pendingCount > 0
                ? $"\n\nRight now {pendingCount} day(s) (~{pendingBytes / 1048576L} MB) are missing and will be downloaded immediately."
                : "";
            var msg =
                "New backtesting AI data is published daily. When enabled, the installer downloads new days " +
                "automatically while it is running, and catches up on anything missed the next time you launch it.\n\n" +
                "This uses internet traffic and disk space (typically tens of MB per day; the data is stored in the " +
                "MetaTrader Common Files folder). You can turn it off at any time on the Strategy Tester page." +
                pendingLine +
                "\n\nEnable automatic download?";

            // With an owner the dialog is tied to that window; without one, the plain overload is
            // used.
            var result = owner != null
                ? MessageBox.Show(owner, msg, "Automatic AI-data download",
                    MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(msg, "Automatic AI-data download",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any result other than Yes returns false.
            return result == MessageBoxResult.Yes;
        }
    }
}
