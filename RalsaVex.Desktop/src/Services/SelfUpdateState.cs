using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// The agent's small self-update ledger: the identity of the last verified
/// staged installer, first-seen timestamps of offered update identities,
/// consecutive-failure counts with timed latches, and the cohort seed.
/// Loaded corrupt-or-missing == empty (no history);
/// <see cref="LoadedCleanly"/> tells the two cases apart.
/// </summary>
public sealed class SelfUpdateState
{
    [JsonPropertyName("staged_sha256")] public string? StagedSha256 { get; set; }
    [JsonPropertyName("staged_at_utc")] public DateTimeOffset? StagedAtUtc { get; set; }
    [JsonPropertyName("first_seen")] public Dictionary<string, DateTimeOffset> FirstSeen { get; set; } = new();
    [JsonPropertyName("applied_release_sequence")] public long AppliedReleaseSequence { get; set; }
    [JsonPropertyName("consecutive_failures")] public int ConsecutiveFailures { get; set; }
    [JsonPropertyName("latched_for_sha256")] public string? LatchedForSha256 { get; set; }
    [JsonPropertyName("latched_until_utc")] public DateTimeOffset? LatchedUntilUtc { get; set; }
    [JsonPropertyName("cohort_seed")] public string CohortSeed { get; set; } = "";

    /// <summary>
    /// This flag is not serialized. It is true only on an instance returned by a successful Load.
    /// </summary>
    [JsonIgnore] public bool LoadedCleanly { get; set; }

#pragma warning disable IL2026
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };
#pragma warning restore IL2026

    /// <summary>
    /// Record/refresh when an offered identity was first seen. The
    /// dictionary is bounded so years of releases cannot grow the sidecar
    /// forever: identities beyond 24 entries are pruned oldest first.
    /// Losing a pruned identity's clock is benign — if it is ever
    /// re-offered it gets a fresh clock.
    /// </summary>
    public DateTimeOffset NoteFirstSeen(string sha256, DateTimeOffset now)
    {
        // Re-offering a known identity keeps its original clock, so repeated checks never restart
        // its waiting period.
        if (FirstSeen.TryGetValue(sha256, out var known)) return known;
        FirstSeen[sha256] = now;
        PruneFirstSeen(sha256);
        return now;
    }

    private const int MaxFirstSeenEntries = 24;

    private void PruneFirstSeen(string keep)
    {
        // With 25 entries, exactly one is pruned: the oldest one that is not `keep`.
        if (FirstSeen.Count <= MaxFirstSeenEntries) return;
        var oldestFirst = new List<KeyValuePair<string, DateTimeOffset>>(FirstSeen);
        // Entries are sorted by first-seen time, oldest first. Ties fall in whatever order the
        // sort leaves them.
        oldestFirst.Sort((a, b) => a.Value.CompareTo(b.Value));
        foreach (var entry in oldestFirst)
        {
            if (FirstSeen.Count <= MaxFirstSeenEntries) break;
            // The identity just noted is never pruned, even if its timestamp is older than every
            // other entry.
            if (!string.Equals(entry.Key, keep, StringComparison.OrdinalIgnoreCase))
            {
                FirstSeen.Remove(entry.Key);
            }
        }
    }

    /// <summary>A staging failure: consecutive count (3 ⇒ 24h latch).</summary>
    public void RecordFailure(string sha256, DateTimeOffset now)
    {
        // Only failures for the same identity accumulate. Failures A, A, then B leave the count at
        // 1 for B.
        if (!string.Equals(LatchedForSha256, sha256, StringComparison.OrdinalIgnoreCase))
        {
            ConsecutiveFailures = 0; // a different identity resets the counter
            LatchedUntilUtc = null;
        }
        LatchedForSha256 = sha256;
        ConsecutiveFailures++;
        // Failures three and later each push the latch to now + 24h. A fourth failure at 12:00
        // latches until 12:00 the next day.
        if (ConsecutiveFailures >= SelfUpdatePolicy.MaxConsecutiveFailures)
        {
            LatchedUntilUtc = now.AddHours(SelfUpdatePolicy.LatchHours);
        }
    }

    /// <summary>A verified stage: clears every failure/latch signal.</summary>
    public void RecordSuccess(string sha256, DateTimeOffset now)
    {
        ConsecutiveFailures = 0;
        LatchedForSha256 = null;
        LatchedUntilUtc = null;
        StagedSha256 = sha256;
        StagedAtUtc = now;
    }

    public void ClearStaged()
    {
        StagedSha256 = null;
        StagedAtUtc = null;
    }

    /// <summary>True while the offered identity's 24h latch is in force.</summary>
    public bool IsLatchedFor(string sha256, DateTimeOffset now)
        => LatchedUntilUtc is { } until && now < until
           && string.Equals(LatchedForSha256, sha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Load the sidecar; a missing/corrupt file is an empty state (no
    /// history). Save failures are swallowed: losing the ledger only costs
    /// history, never correctness.
    /// </summary>
    public static SelfUpdateState Load(string path)
    {
        try
        {
            if (File.Exists(path)
                && JsonSerializer.Deserialize<SelfUpdateState>(File.ReadAllText(path), JsonOpts) is { } state)
            {
                // A JSON document with "first_seen": null would leave the dictionary null. It is
                // replaced so callers can always index it.
                state.FirstSeen ??= new Dictionary<string, DateTimeOffset>();
                state.LoadedCleanly = true;
                return state;
            }
        }
        catch (Exception) { /* corrupt ⇒ empty */ }
        return new SelfUpdateState();
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The whole file is rewritten on each save, so the last save wins.
            File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch (Exception) { /* best-effort persistence */ }
    }
}
