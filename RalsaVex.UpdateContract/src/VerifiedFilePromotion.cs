/*
 * Public entry point that passes its paths, expected byte count, SHA-256 string and token
 * unchanged to SafeAtomicFile.PromoteVerifiedFileAsync.
 */
namespace RalsaVex.UpdateContract;

public static class VerifiedFilePromotion
{
    public static Task PromoteAsync(
        string verifiedSourcePath,
        string destinationPath,
        long expectedBytes,
        string expectedSha256,
        CancellationToken cancellationToken = default) =>
        SafeAtomicFile.PromoteVerifiedFileAsync(
            verifiedSourcePath,
            destinationPath,
            expectedBytes,
            expectedSha256,
            cancellationToken);
}
