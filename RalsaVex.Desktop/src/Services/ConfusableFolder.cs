using System.Globalization;
using System.Text;

namespace RalsaVex.Desktop.Services;

public static class ConfusableFolder
{
    // More invisible / zero-width characters ICU doesn't classify as Cf.
    private static readonly char[] ExtraInvisible =
    {
        '\u115F', '\u1160', '\u3164', // Hangul fillers
        '\u2800',                     // braille blank
        '\u180E'                      // Mongolian vowel separator
    };

    // Puncturation people wrap mentions/emails in - stripped from the ends only.
    private static readonly char[] Shell =
        { '"', '\'', '(', ')', '[', ']', '<', '>', '«', '»', '.', ',', ';', ':', '!', '?', '‘', '’', '“', '”' };

    private static readonly (char Glyph, char Base, string Name)[] Table =
    {
        ('а', 'a', "CYRILLIC SMALL LETTER A"),
        ('α', 'a', "GREEK SMALL LETTER ALPHA"),
        ('ɑ', 'a', "LATIN SMALL LETTER ALPHA"),
        ('ᴀ', 'a', "LATIN LETTER SMALL CAPITAL A"),
        ('ա', 'a', "ARMENIAN SMALL LETTER AYB"),
        ('ь', 'b', "CYRILLIC SMALL LETTER SOFT SIGN"),
        ('Ь', 'b', "CYRILLIC CAPITAL LETTER SOFT SIGN"),
        ('β', 'b', "GREEK SMALL LETTER BETA"),
        ('Ƅ', 'b', "LATIN CAPITAL LETTER TONE SIX"),
        ('ᏼ', 'b', "CHEROKEE SMALL LETTER YV"),
        ('с', 'c', "CYRILLIC SMALL LETTER ES"),
        ('ϲ', 'c', "GREEK LUNATE SIGMA SYMBOL"),
        ('ς', 'c', "GREEK SMALL LETTER FINAL SIGMA"),
        ('ᴄ', 'c', "LATIN LETTER SMALL CAPITAL C"),
        ('Ꮯ', 'c', "CHEROKEE LETTER TLI"),
        ('ⲥ', 'c', "COPTIC SMALL LETTER SIMA"),
        ('е', 'e', "CYRILLIC SMALL LETTER IE"),
        ('ε', 'e', "GREEK SMALL LETTER EPSILON"),
        ('ҽ', 'e', "CYRILLIC SMALL LETTER ABKHASIAN CHE"),
        ('Ꭼ', 'e', "CHEROKEE LETTER GV"),
        ('℮', 'e', "ESTIMATED SYMBOL"),
        ('ϝ', 'f', "GREEK SMALL LETTER DIGAMMA"),
        ('ғ', 'f', "CYRILLIC SMALL LETTER GHE WITH STROKE"),
        ('ꞙ', 'f', "LATIN SMALL LETTER F WITH STROKE"),
        ('м', 'm', "CYRILLIC SMALL LETTER EM"),
        ('ϻ', 'm', "GREEK SMALL LETTER SAN"),
        ('Ꮇ', 'm', "CHEROKEE LETTER LU"),
        ('ᴍ', 'm', "LATIN LETTER SMALL CAPITAL M"),
        ('о', 'o', "CYRILLIC SMALL LETTER O"),
        ('ο', 'o', "GREEK SMALL LETTER OMICRON"),
        ('օ', 'o', "ARMENIAN SMALL LETTER OH"),
        ('ᴏ', 'o', "LATIN LETTER SMALL CAPITAL O"),
        ('ഠ', 'o', "MALAYALAM LETTER TTHA"),
        ('०', 'o', "DEVANAGARI DIGIT ZERO"),
        ('〇', 'o', "IDEOGRAPHIC NUMBER ZERO"),
        ('0', 'o', "DIGIT ZERO"),
        ('р', 'p', "CYRILLIC SMALL LETTER ER"),
        ('ρ', 'p', "GREEK SMALL LETTER RHO"),
        ('ⲣ', 'p', "COPTIC SMALL LETTER RO"),
        ('ᴘ', 'p', "LATIN LETTER SMALL CAPITAL P"),
        ('г', 'r', "CYRILLIC SMALL LETTER GHE"),
        ('Ꭱ', 'r', "CHEROKEE LETTER E"),
        ('ᴦ', 'r', "GREEK LETTER SMALL CAPITAL GAMMA"),
        ('ѕ', 's', "CYRILLIC SMALL LETTER DZE"),
        ('Ꮪ', 's', "CHEROKEE LETTER DU"),
        ('ꜱ', 's', "LATIN LETTER SMALL CAPITAL S"),
        ('$', 's', "DOLLAR SIGN"),
        ('т', 't', "CYRILLIC SMALL LETTER TE"),
        ('τ', 't', "GREEK SMALL LETTER TAU"),
        ('ᴛ', 't', "LATIN LETTER SMALL CAPITAL T"),
        ('υ', 'u', "GREEK SMALL LETTER UPSILON"),
        ('ս', 'u', "ARMENIAN SMALL LETTER SEH"),
        ('ᴜ', 'u', "LATIN LETTER SMALL CAPITAL U"),
        ('ц', 'u', "CYRILLIC SMALL LETTER TSE"),
        ('х', 'x', "CYRILLIC SMALL LETTER HA"),
        ('χ', 'x', "GREEK SMALL LETTER CHI"),
        ('×', 'x', "MULTIPLICATION SIGN"),
        ('✕', 'x', "MULTIPLICATION X"),
        ('у', 'y', "CYRILLIC SMALL LETTER U"),
        ('γ', 'y', "GREEK SMALL LETTER GAMMA"),
        ('ү', 'y', "CYRILLIC SMALL LETTER STRAIGHT U"),
        ('ỿ', 'y', "LATIN SMALL LETTER Y WITH LOOP"),
        ('Ꭹ', 'y', "CHEROKEE LETTER GI"),
        ('і', 'i', "CYRILLIC SMALL LETTER BYELORUSSIAN-UKRAINIAN I"),
        ('Ι', 'i', "GREEK CAPITAL LETTER IOTA"),
        ('ι', 'i', "GREEK SMALL LETTER IOTA"),
        ('1', 'l', "DIGIT ONE"),
        ('ӏ', 'l', "CYRILLIC SMALL LETTER PALOCHKA"),
        ('к', 'k', "CYRILLIC SMALL LETTER KA"),
        ('κ', 'k', "GREEK SMALL LETTER KAPPA"),
        ('ԁ', 'd', "CYRILLIC SMALL LETTER KOMI DE"),
        ('ɡ', 'g', "LATIN SMALL LETTER SCRIPT G"),
        ('հ', 'h', "ARMENIAN SMALL LETTER HO"),
        ('һ', 'h', "CYRILLIC SMALL LETTER SHHA"),
        ('η', 'n', "GREEK SMALL LETTER ETA"),
        ('ᴎ', 'n', "LATIN LETTER SMALL CAPITAL REVERSED N"),
        ('в', 'v', "CYRILLIC SMALL LETTER VE"),
        ('ν', 'v', "GREEK SMALL LETTER NU"),
        ('ԝ', 'w', "CYRILLIC SMALL LETTER WE"),
        ('ω', 'w', "GREEK SMALL LETTER OMEGA"),
        ('з', 'z', "CYRILLIC SMALL LETTER ZE"),
        ('ᴢ', 'z', "LATIN LETTER SMALL CAPITAL Z"),
        ('ј', 'j', "CYRILLIC SMALL LETTER JE"),
        ('ϳ', 'j', "GREEK LETTER YOT"),
        ('ԛ', 'q', "CYRILLIC SMALL LETTER QA"),
        // Lookalike punctuation / symbols
        ('․', '.', "ONE DOT LEADER"),
        ('‧', '.', "HYPHENATION POINT"),
        ('·', '.', "MIDDLE DOT"),
        ('。', '.', "IDEOGRAPHIC FULL STOP"),
        ('﹫', '@', "SMALL COMMERCIAL AT"),
        ('∕', '/', "DIVISION SLASH"),
        ('⁄', '/', "FRACTION SLASH"),
        ('‐', '-', "HYPHEN"),
        ('‑', '-', "NON-BREAKING HYPHEN"),
        ('‒', '-', "FIGURE DASH"),
        ('–', '-', "EN DASH"),
        ('—', '-', "EM DASH"),
        ('―', '-', "HORIZONTAL BAR"),
        ('−', '-', "MINUS SIGN"),
        ('﹘', '-', "SMALL EM DASH"),
        ('‗', '_', "DOUBLE LOW LINE"),
    };

    private static Dictionary<char, (char Folded, string Name)> BuildMap()
    {
        // A duplicate glyph in Table would keep its last entry because the indexer overwrites; the
        // map serves single-char lookups during folding.
        var map = new Dictionary<char, (char, string)>(Table.Length);
        foreach (var (glyph, baseChar, name) in Table)
            map[glyph] = (baseChar, name);
        return map;
    }

    /// <summary>
    /// Built once, after Table is initialised above it; static initialisers run in textual order,
    /// so this must stay below Table.
    /// </summary>
    private static readonly Dictionary<char, (char Folded, string Name)> Map = BuildMap();

    /// The lookalike characters that fold to a given character, for the warning copy.
    public static IReadOnlyList<char> ConfusablesOf(char ascii)
    {
        var list = new List<char>();
        // Linear scan of Table in declaration order, so the returned glyphs follow table order;
        // returns an empty list when nothing folds to the given char.
        foreach (var (glyph, b, _) in Table)
            if (b == ascii) list.Add(glyph);
        return list;
    }

    /// Pure 7-bit input only. "Pure ASCII" is the common case and the one worth
    /// keeping trivial and allocation-free.
    public static bool IsPureAscii(string value)
    {
        // Null counts as not ASCII; the empty string counts as ASCII.
        if (value is null) return false;
        foreach (var ch in value)
            if (ch > 0x7F) return false;
        return true;
    }

    /// Normalises someone's claim of a handle / mailbox / URL so it can be
    /// compared against the official string.
    public static string Fold(string input)
            => Fold(input, out _, out _);

    public static string Fold(string input, out IReadOnlyList<Substitution> substitutions, out int invisibleCount)
    {
        // The out values are set before any early return, so callers always get an empty list and
        // zero for empty input.
        substitutions = Array.Empty<Substitution>();
        invisibleCount = 0;

        // Null and empty give "", never null.
        if (string.IsNullOrEmpty(input)) return "";

        // 1. quotes and shell punctuation are wrapping, not the handle
        var s = input.Trim().Trim(Shell).Trim();
        // Input that is only wrapping punctuation and spaces, such as "(\"\")", folds to empty,
        // the same as null input.
        if (s.Length == 0) return "";

        // 2. control, format and other invisible characters out first
        var clean = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // Chars are judged one UTF-16 unit at a time, so a surrogate half is category
            // Surrogate and is kept, never counted as invisible.
            var cat = CharUnicodeInfo.GetUnicodeCategory(c);
            if (cat is UnicodeCategory.Control or UnicodeCategory.Format ||
                Array.IndexOf(ExtraInvisible, c) >= 0)
                invisibleCount++;
            else
                clean.Append(c);
        }

        // 3. accents-only and compatibility forms fall away
        var decomposed = clean.ToString().Normalize(NormalizationForm.FormKD);
        // Dropping NonSpacingMark after FormKD removes accents: "é" decomposes to "e" plus U+0301
        // and only "e" is kept; fullwidth and other compatibility forms were already mapped by
        // FormKD.
        var bare = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                bare.Append(c);
        // Recomposing with FormKC after marks are stripped puts any remaining base-plus-mark pairs
        // back into single chars so the map lookup sees them, e.g. "é" is reduced to "e" before
        // this point.
        var normalised = bare.ToString().Normalize(NormalizationForm.FormKC);

        // 4. the lookalikes come down to the base look
        var subs = new List<Substitution>();
        var folded = new StringBuilder(normalised.Length);
        foreach (var c in normalised)
        {
            if (Map.TryGetValue(c, out var sub) || Map.TryGetValue(char.ToLowerInvariant(c), out sub))
            {
                // Index is the position in the folded output, not in the caller's input, since
                // trimming and removed invisibles shift positions; each mapped char adds exactly
                // one char, so the index matches the returned string.
                subs.Add(new Substitution(folded.Length, c, sub.Folded, sub.Name));
                folded.Append(sub.Folded);
            }
            else
                folded.Append(c);
        }
        substitutions = subs;

        // A capital glyph missing from the table is looked up by its lowercase form, so Cyrillic
        // "А" folds to Latin "a"; whatever remains is lowercased here.
        return folded.ToString().ToLowerInvariant();
    }

    /// The "skeleton": for a name whose whole point is to look official, fold
    /// the lookalikes, drop the separators, and two different spellings usually
    /// collapse to the same string. A candidate sharing the skeleton but not
    /// the string is a confusable squat.
    public static string Skeleton(string input)
    {
        var folded = Fold(input);
        var sb = new StringBuilder(folded.Length);
        foreach (var c in folded)
        {
            switch (c)
            {
                // Separators are dropped only after folding, so dash and dot lookalikes mapped to
                // '-' or '.' also vanish; "solra.van" and "solra‐van" both yield "ralsavex".
                case ' ' or '-' or '.' or '_':
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Index points into the folded string; Name is the Unicode name from Table.
    /// </summary>
    public readonly record struct Substitution(int Index, char Original, char Folded, string Name);
}
