namespace RalsaVex.Desktop.Services;

/// <summary>What to do when a license is about to be written.</summary>
public enum LicenseWriteDecision
{
    /// <summary>Write the license.</summary>
    Write,

    /// <summary>Skip, the license is empty.</summary>
    SkipEmpty,

    /// <summary>Keep the existing license.</summary>
    KeepExisting,

    /// <summary>Ask the user before replacing the existing license.</summary>
    AskBeforeReplacing
}
