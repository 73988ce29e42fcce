/*
 * Holds one verification outcome as an immutable record, carrying the verdict alongside lookalike
 * substitutions and an invisible-character count.
 */
namespace RalsaVex.Desktop.Services;

/// <summary>
/// Both trailing flags default to false, so callers pass them only when they apply.
/// </summary>
public sealed record VerificationResult(
    Verdict Verdict,
    OfficialChannel Channel,
    CandidateKind Kind,
    string Normalized,
    string MostSimilarOfficial,
    IReadOnlyList<ConfusableFolder.Substitution> Confusables,
    int InvisibleCharacterCount,
    bool IsRetiredHandle = false,
    bool SameDomainDifferentMailbox = false);
