using System;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// The saved install path for a portable installation is gone (or no longer a
/// real install). Deploy/verify paths throw this so the caller can report an
/// actionable message.
/// </summary>
public sealed class PortableInstanceUnavailableException : Exception
{
    public PortableInstallPresence Presence { get; }

    /// <summary>
    /// Carries the Missing or Incomplete state so handlers can react without parsing the message.
    /// </summary>
    public PortableInstanceUnavailableException(string message, PortableInstallPresence presence)
        : base(message) => Presence = presence;
}
