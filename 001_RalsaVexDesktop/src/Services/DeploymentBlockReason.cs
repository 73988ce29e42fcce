namespace RalsaVex.Desktop.Services;

/// <summary>Why <see cref="DeploymentBlockedException"/> could not replace a file.</summary>
internal enum DeploymentBlockReason
{
    Unknown,
    Locked,
    AccessDenied
}
