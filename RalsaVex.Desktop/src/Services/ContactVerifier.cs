using System.Text;
using System.Text.RegularExpressions;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Classifies text that has been put in front of the user as an RalsaVex contact point.
///
/// The candidate is checked against the pinned channel set compiled into the binary. Only exact,
/// unambiguous matches are confirmed; anything close to an official value is reported as an
/// impersonation, and everything else is left unreadable rather than guessed at.
///
/// Pure: no I/O, no network, no platform state. Safe to call on the UI thread.
/// </summary>
public static class ContactVerifier
{
    /// <summary>
    /// Verifies raw untrusted text as an RalsaVex contact point. All exceptions are caught
    /// internally and returned as <see cref="Verdict.Unreadable"/>.
    /// </summary>
    public static VerificationResult Verify(string raw)
    {
        try
        {
            // The invisible-character count is checked after the core verdict, so every confirming
            // branch below can stay unaware of it.
            var result = VerifyCore(raw);

            // A confirmation reached only after hidden characters were stripped is downgraded,
            // because the visible text differs from what was matched. Only the two confirming
            // verdicts are rewritten; every other verdict passes through unchanged.
            if (result.InvisibleCharacterCount > 0 && result.Verdict is Verdict.Ours or Verdict.OursNotForBusiness)
            {
                return result with
                {
                    Verdict = Verdict.Impersonation,
                    Channel = OfficialChannel.None,
                    MostSimilarOfficial = OfficialFor(result.Channel),
                };
            }

            return result;
        }
        catch (Exception)
        {
            // Any exception from parsing or folding becomes Unreadable, never a confirmation.
            return Refusal(Verdict.Unreadable, CandidateKind.Unknown, normalized: null, invisible: 0);
        }
    }

    // -- core -----------------------------------------------------------------------

    private static VerificationResult VerifyCore(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Refusal(Verdict.Unreadable, CandidateKind.Unknown, null, 0);

        // Strip and COUNT invisible characters. The number is returned so the caller can show it:
        // a candidate that only matched after hiding characters is exactly the thing a viewer
        // needs to be told about.
        var cleaned = StripInvisible(raw, out var invisible);
        // Trimming happens after stripping invisibles, so a zero-width character at the edge
        // cannot shield surrounding whitespace.
        var candidate = cleaned.Trim();

        // Trim the punctuation that turns up around a pasted URL in prose: quotes, brackets,
        // trailing periods and so on. It is removed only from the ends.
        candidate = candidate.Trim(ShellChars).Trim();
        // Input made only of shell punctuation, such as "(...)", ends up empty here.
        if (candidate.Length == 0) return Refusal(Verdict.Unreadable, CandidateKind.Unknown, null, invisible);

        // An explicit mailto: prefix is dropped so the remainder is judged as an address.
        if (candidate.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            candidate = candidate["mailto:".Length..].Trim();

        // A leading character that folds to "@" is replaced by a plain "@" before the separator is
        // searched for, so a lookalike "@" cannot hide from the scans below. A string that already
        // starts with a plain "@" is left alone.
        if (candidate.Length > 1 && candidate[0] != '@' && ConfusableFolder.Fold(candidate[..1]) == "@")
            candidate = "@" + candidate[1..];

        // --- email notation -----------------------------------------------------------
        // Checked BEFORE the scheme / bare-domain tests, because an address also looks
        // domain-shaped. A URI (has "/") is never split on its own "@", and a candidate whose
        // local part still contains "@" is ambiguous and falls through to the branches below.
        var atIndex = candidate.LastIndexOf('@');
        if (atIndex > 0 && atIndex < candidate.Length - 1 && !candidate.Contains('/'))
        {
            var local = candidate[..atIndex];
            var domain = candidate[(atIndex + 1)..];
            // A domain with no dot, such as "user@host", is not treated as an address and may
            // still match as a handle below.
            if (domain.Contains('.') && !local.Contains('@'))
                return JudgeEmail(local, domain, candidate, invisible);
        }

        // Only a scheme followed by "://" counts here. A bare "mailto"-like text with no slashes
        // falls to the other tests.
        var hasScheme = SchemeRe.IsMatch(candidate);
        if (hasScheme || candidate.Contains('/') || DomainShapedRe.IsMatch(candidate))
        {
            // Bare domains are parsed as https so that Uri gives a host. The original text is
            // still what is displayed.
            var uriText = hasScheme ? candidate : "https://" + candidate;
            if (Uri.TryCreate(uriText, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return JudgeUri(uri, candidate, invisible);

            // Not an http(s) URI and not otherwise recognisable. Deliberately not guessed at.
            return Refusal(Verdict.Unreadable, CandidateKind.Unknown, candidate, invisible);
        }

        // By this point the text has no "/" and is not domain-shaped, so a bare "@name" or "name"
        // is read as a Telegram handle.
        var handle = candidate.StartsWith('@') ? candidate[1..] : candidate;
        // The length check requires at least 2 characters, which the regex also enforces after its
        // first character.
        if (handle.Length >= 2 && BareHandleRe.IsMatch(handle))
            return JudgeHandle(handle, hostIsExactTelegram: true, display: candidate, invisible: invisible);

        // Not a recognisable external contact point at all - a sentence, a price, a FOREX pair.
        // This is the correct answer for ordinary body text and must not be laundered into a
        // verdict about some brand it happens to contain.
        return Refusal(Verdict.Unreadable, CandidateKind.Unknown, candidate, invisible);
    }

    private static VerificationResult JudgeUri(Uri uri, string display, int invisible)
    {
        var host = uri.Host;
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var exactTelegram = OfficialChannels.TelegramHosts.Any(h => host.Equals(h, StringComparison.OrdinalIgnoreCase));
        // The lookalike check is skipped for exact hosts, so an exact host is never counted as
        // both.
        var lookalikeTelegram = !exactTelegram && OfficialChannels.TelegramHosts.Any(h =>
            ConfusableFolder.Skeleton(host) == ConfusableFolder.Skeleton(h));

        if (exactTelegram || lookalikeTelegram)
        {
            // For example, "t.me/ralsavex" gives one segment, while "t.me/s/ralsavex" or "t.me/"
            // do not.
            if (segments.Length != 1)
            {
                // A Telegram host with anything but a single profile path is not a profile
                // link and is not claimed to be one.
                return Escalate(CandidateKind.TelegramHandle, display, display, invisible);
            }

            var handle = segments[0].StartsWith('@') ? segments[0][1..] : segments[0];
            // A lookalike host passes false, so even a correct handle on a spoofed host can never
            // be confirmed.
            return JudgeHandle(handle, hostIsExactTelegram: exactTelegram, display: display, invisible: invisible);
        }

        // Social hosts are matched on the three fixed RalsaVex profile hosts and never
        // fuzzed into a generic "social" verdict.
        var bareHost = host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
        foreach (var (socialHost, profile) in OwnedSocialProfiles)
        {
            if (!bareHost.Equals(socialHost, StringComparison.OrdinalIgnoreCase)) continue;
            // A wrong profile on an owned social host is not rejected here; it falls through to
            // the generic host checks and escalates.
            if (segments.Length != 1 || !segments[0].Equals(profile, StringComparison.OrdinalIgnoreCase)) continue;

            return new VerificationResult(
                Verdict.OursNotForBusiness, OfficialChannel.OwnedNonBusiness,
                CandidateKind.Website, host, null,
                Array.Empty<ConfusableFolder.Substitution>(),
                invisible, false, false);
        }

        // This is checked before the exact-host tests, so a mixed-script host that renders like an
        // official one is never confirmed.
        var ascii = ConfusableFolder.IsPureAscii(host);
        if (!ascii)
        {
            // A non-ASCII host does not establish anything, but it may still be too close a
            // sibling to an official domain to stay silent about. Fall through to escalation.
            return Escalate(CandidateKind.Website, host, display, invisible);
        }

        if (host.Equals(OfficialChannels.LicensingHost, StringComparison.OrdinalIgnoreCase))
        {
            return new VerificationResult(
                Verdict.Ours, OfficialChannel.Licensing,
                CandidateKind.Website, host, null,
                Array.Empty<ConfusableFolder.Substitution>(),
                invisible, false, false);
        }

        if (OfficialChannels.OwnedNonBusinessHosts.Any(h => host.Equals(h, StringComparison.OrdinalIgnoreCase)))
        {
            return new VerificationResult(
                Verdict.OursNotForBusiness, OfficialChannel.OwnedNonBusiness,
                CandidateKind.Website, host, null,
                Array.Empty<ConfusableFolder.Substitution>(),
                invisible, false, false);
        }

        // Any other host is not confirmed here. It escalates.
        return Escalate(CandidateKind.Website, host, display, invisible);
    }

    private static VerificationResult JudgeHandle(string handle, bool hostIsExactTelegram, string display, int invisible)
    {
        // This is skeleton-compared, so a retired handle spelled with confusable letters is still
        // caught.
        var retired = OfficialChannels.RetiredHandles.Any(r =>
            ConfusableFolder.Skeleton(handle) == ConfusableFolder.Skeleton(r));

        // Only a plain ASCII handle on the exact Telegram host that is not a retired handle can be
        // confirmed as one of ours.
        if (ConfusableFolder.IsPureAscii(handle) && hostIsExactTelegram && !retired)
        {
            if (handle.Equals(OfficialChannels.TelegramBotHandle, StringComparison.OrdinalIgnoreCase))
            {
                return new VerificationResult(
                    Verdict.Ours, OfficialChannel.TelegramBot,
                    CandidateKind.TelegramHandle, "@" + handle, null,
                    Array.Empty<ConfusableFolder.Substitution>(),
                    invisible, false, false);
            }

            if (handle.Equals(OfficialChannels.TelegramChannelHandle, StringComparison.OrdinalIgnoreCase))
            {
                return new VerificationResult(
                    Verdict.Ours, OfficialChannel.TelegramChannel,
                    CandidateKind.TelegramHandle, "@" + handle, null,
                    Array.Empty<ConfusableFolder.Substitution>(),
                    invisible, false, false);
            }
        }

        // For a confirmed-looking but unknown ASCII handle, or any handle on a lookalike host, the
        // result comes from similarity scoring.
        var result = Escalate(CandidateKind.TelegramHandle, handle, "@" + handle, invisible);
        if (!retired) return result;

        // A handle that folds onto a retired channel is flagged as an impersonation regardless of
        // the escalation verdict.
        return result with
        {
            Verdict = Verdict.Impersonation,
            IsRetiredHandle = true,
            MostSimilarOfficial = OfficialChannels.TelegramChannelUrl,
        };
    }

    private static VerificationResult JudgeEmail(string local, string domain, string display, int invisible)
    {
        var normalized = local + "@" + domain;

        // Both sides must be ASCII, so a Cyrillic letter in the address cannot pass the
        // case-insensitive Equals.
        if (ConfusableFolder.IsPureAscii(normalized) &&
            normalized.Equals(OfficialChannels.SupportEmail, StringComparison.OrdinalIgnoreCase))
        {
            return new VerificationResult(
                Verdict.Ours, OfficialChannel.SupportEmail,
                CandidateKind.Email, normalized, null,
                Array.Empty<ConfusableFolder.Substitution>(),
                invisible, false, false);
        }

        // This yields the domain part of the support address.
        var officialDomain = OfficialChannels.SupportEmail[(OfficialChannels.SupportEmail.IndexOf('@') + 1)..];
        if (ConfusableFolder.IsPureAscii(domain) &&
            domain.Equals(officialDomain, StringComparison.OrdinalIgnoreCase))
        {
            // Right domain, local part that just isn't ours - almost certainly a guessed
            // support alias. Blocked without any skeleton overlap being required.
            return new VerificationResult(
                Verdict.Impersonation, OfficialChannel.None,
                CandidateKind.Email, normalized, OfficialChannels.SupportEmail,
                Array.Empty<ConfusableFolder.Substitution>(),
                invisible, false, true);
        }

        return Escalate(CandidateKind.Email, normalized, normalized, invisible);
    }

    private static VerificationResult Escalate(CandidateKind kind, string component, string display, int invisible)
    {
        // Characters removed by folding are added to the invisible count, so the caller reports
        // them as well.
        var folded = ConfusableFolder.Fold(component, out var substitutions, out var removed);
        folded = Strip(folded);
        invisible += removed;

        string? match = null;
        // An exact fold match breaks immediately. Otherwise the first value within budget is kept,
        // and a later exact match still overrides it.
        foreach (var official in OfficialChannels.AllPinnedValues)
        {
            var officialFolded = Strip(ConfusableFolder.Fold(official));
            if (folded == officialFolded) { match = official; break; }

            // A small edit budget absorbs a swapped character or a doubled letter without
            // drifting into arbitrary similarity. Scaled to the token so a short value
            // is not nominated as close to everything.
            var budget = officialFolded.Length < 8 ? 1 : 2;
            if (BoundedDistance(folded, officialFolded, budget) <= budget && match is null)
                match = official;
        }

        if (match is null)
        {
            // Brand-token containment: catches names that embed a brand token without
            // inventing a similarity score from them.
            foreach (var token in OfficialChannels.BrandTokens)
            {
                // Ordinal comparison works because both sides are already folded.
                if (!folded.Contains(token, StringComparison.Ordinal)) continue;
                match = NearestPinnedTo(token);
                break;
            }
        }

        return new VerificationResult(
            match is not null ? Verdict.Impersonation : Verdict.Unreadable,
            OfficialChannel.None,
            kind, display, match,
            substitutions, invisible,
            false, false);
    }

    private static string NearestPinnedTo(string token)
    {
        foreach (var official in OfficialChannels.AllPinnedValues)
        {
            if (!Strip(ConfusableFolder.Fold(official)).Contains(token, StringComparison.Ordinal)) continue;
            return official;
        }

        // This applies when no pinned value contains the token.
        return OfficialChannels.TelegramChannelHandle;
    }

    // -- helpers --------------------------------------------------------------------

    /// <summary>
    /// Removes separators so dotted, dashed and underscored spellings can be compared as
    /// token soup rather than as full URLs.
    /// </summary>
    private static string Strip(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            // "@" and "/" are removed so that "@ralsavex" and "t.me/ralsavex" reduce to comparable
            // tokens.
            if (c is ' ' or '-' or '_' or '.' or '/' or '@') continue;
            sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Levenshtein distance with an early exit past <paramref name="budget"/> and an
    /// adjacent-transposition cost. Hand-rolled rather than pulled from a package: the invariant
    /// here is "bounded work per candidate", and that is easier to reason about in ~30 lines than
    /// through a dependency's API surface.
    /// </summary>
    private static int BoundedDistance(string a, string b, int budget)
    {
        // If the lengths differ by more than the budget, at least that many edits are needed, so
        // the DP is skipped.
        if (Math.Abs(a.Length - b.Length) > budget) return budget + 1;
        // This cap bounds work at 256×256 cells per comparison.
        if (a.Length > 256 || b.Length > 256) return budget + 1;

        var prevPrev = new int[b.Length + 1];
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;

        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            var rowMin = cur[0];
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                var value = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);

                // This is the optimal-string-alignment transposition: "ab"↔"ba" costs 1, not 2.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    value = Math.Min(value, prevPrev[j - 2] + 1);

                cur[j] = value;
                if (value < rowMin) rowMin = value;
            }

            // If every cell in the row exceeds the budget, no later row can get back under it, so
            // it exits early.
            if (rowMin > budget) return budget + 1;

            (prevPrev, prev, cur) = (prev, cur, prevPrev);
        }

        return prev[b.Length];
    }

    /// <summary>
    /// Removes every format and non-whitespace control character (zero-width characters, the bidi controls,
    /// U+FEFF and the like). Returns the count so the caller can say so rather than silently
    /// sanitising it away.
    /// </summary>
    private static string StripInvisible(string value, out int removed)
    {
        removed = 0;
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            var category = char.GetUnicodeCategory(c);
            // Tabs and newlines are kept as whitespace: the later Trim removes them at the edges,
            // and inside the text they still prevent a match.
            if ((category is System.Globalization.UnicodeCategory.Format or System.Globalization.UnicodeCategory.Control)
                && !char.IsWhiteSpace(c))
            {
                removed++;
                continue;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    private static string OfficialFor(OfficialChannel channel) => channel switch
    {
        OfficialChannel.TelegramBot => OfficialChannels.TelegramBotUrl,
        OfficialChannel.TelegramChannel => OfficialChannels.TelegramChannelUrl,
        OfficialChannel.SupportEmail => OfficialChannels.SupportEmail,
        OfficialChannel.Licensing => OfficialChannels.LicensingUrl,
        _ => OfficialChannels.PublicWebsiteUrl,
    };

    private static VerificationResult Refusal(Verdict verdict, CandidateKind kind, string? normalized, int invisible) =>
        new(verdict, OfficialChannel.None, kind, normalized, null,
            Array.Empty<ConfusableFolder.Substitution>(), invisible,
            false, false);

    private static readonly Regex SchemeRe = new(@"^[A-Za-z][A-Za-z0-9+.\-]*://", RegexOptions.Compiled);
    /// <summary>
    /// The regex allows 2 to 64 characters, starting with a word character, with dots and dashes
    /// allowed after that.
    /// </summary>
    private static readonly Regex BareHandleRe = new(@"^[\w][\w.\-]{1,63}$", RegexOptions.Compiled);

    // A dotted host shape: no whitespace, "/" or "@", and at least two characters after the last
    // dot-separated part.
    private static readonly Regex DomainShapedRe = new(@"^[^\s/@]+\.[^\s/@]{2,}$", RegexOptions.Compiled);

    // Known owned profile hosts paired with their canonical profile segment. Kept as data
    // rather than folded into the Telegram logic.
    private static readonly (string Host, string Profile)[] OwnedSocialProfiles =
        new[] { OfficialChannels.YouTubeUrl, OfficialChannels.InstagramUrl, OfficialChannels.FacebookUrl }
            .Select(u => new Uri(u)).Select(u => (u.Host, u.AbsolutePath.Trim('/'))).ToArray();

    private static readonly char[] ShellChars = { '"', '\'', '(', ')', '[', ']', '<', '>', '«', '»', '.', ',', ';', ':', '!', '?', '‘', '’', '“', '”' };
}
