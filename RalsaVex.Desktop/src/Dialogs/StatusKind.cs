namespace RalsaVex.Desktop.Dialogs;

/// <summary>
/// Per-row state displayed in the download dialogs. Rows start in <see cref="Pending"/> and end
/// in <see cref="Updated"/> / <see cref="Skipped"/> / <see cref="Failed"/> / <see cref="Cancelled"/>.
/// </summary>
public enum StatusKind
{
    /// <summary>Initial state before any work has started on this row.</summary>
    Pending,

    /// <summary>The row is actively downloading bytes.</summary>
    Downloading,

    /// <summary>Bytes are downloaded and the row is being extracted or swapped into place.</summary>
    Installing,

    /// <summary>Row finished successfully.</summary>
    Updated,

    /// <summary>
    /// Row was deliberately skipped without doing any work. Distinct from <see cref="Failed"/>
    /// (something went wrong) and <see cref="Cancelled"/> (user pulled the plug).
    /// </summary>
    Skipped,

    /// <summary>Row hit an unrecoverable error.</summary>
    Failed,

    /// <summary>Row was interrupted by cancellation.</summary>
    Cancelled
}
