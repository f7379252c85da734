using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.YandexMusic.Matching;

/// <summary>
/// Pure text-matching helpers: normalization and edit-distance-based similarity between
/// a local file's title/artist and a Yandex Music track's title/artist. Kept free of
/// Jellyfin/HTTP dependencies so it is easy to unit test in isolation.
/// </summary>
public static partial class TextMatch
{
    /// <summary>
    /// Normalizes a title or artist string for comparison: lowercased, the frequent
    /// "(feat. ...)" / "(Remastered 2009)" style suffixes are removed, and whitespace
    /// is collapsed. Returns an empty string for null/blank input.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Mapping ё to е makes both spellings of the same Russian word compare equal.
        var normalized = value.ToLowerInvariant().Replace('ё', 'е');

        // Strip parenthetical/bracketed segments: "Title (feat. X)", "Title [Remastered]".
        // Every such group is removed, so stacked tags like "Title (a) (b)" are handled too.
        normalized = ParenthesesRegex().Replace(normalized, " ");
        normalized = BracketsRegex().Replace(normalized, " ");

        // Cut off a trailing featured-artist mention ("feat", "feat.", "featuring") even without
        // parentheses; a word that only begins with those letters, such as "feather", stays.
        var featIndex = FeaturingRegex().Match(normalized).Index;
        // Requiring a position above zero means this cut never empties a string that starts with "
        // feat", and also skips the no-match case, whose index is 0.
        if (featIndex > 0)
        {
            normalized = normalized[..featIndex];
        }

        // Keeps only letters and digits, and turns each run of other characters into one space.
        // Starting as "separator" avoids a leading space, so "Don't  Stop!" becomes "don t stop".
        var builder = new System.Text.StringBuilder(normalized.Length);
        var previousWasSeparator = true;
        foreach (var ch in normalized)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
                previousWasSeparator = false;
            }
            else if (!previousWasSeparator)
            {
                builder.Append(' ');
                previousWasSeparator = true;
            }
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Similarity between two strings, 1.0 for exact match after
    /// normalization, scaling down with edit distance. Combines a Levenshtein ratio with a
    /// token-overlap (Jaccard) score and takes the best of the two, so subset-style title
    /// mismatches ("Ты не пугайся" vs "ТЫ НЕ ПУГАЙСЯ (ПАРОДИЯ ПАРАМОНОВ)") and word-reordered
    /// artist credits both score well instead of being buried by a handful of extra characters.
    /// </summary>
    public static double Similarity(string? left, string? right)
    {
        var normalizedLeft = Normalize(left);
        var normalizedRight = Normalize(right);

        // A blank side scores 0, not a match, even when both sides are blank.
        if (normalizedLeft.Length == 0 || normalizedRight.Length == 0)
        {
            return 0;
        }

        if (string.Equals(normalizedLeft, normalizedRight, StringComparison.Ordinal))
        {
            return 1.0;
        }

        // For "a b" vs "a b c", Levenshtein gives 1 - 2/5 = 0.6 and Jaccard gives 2/3 ≈ 0.67, so
        // the result is about 0.67.
        return Math.Max(LevenshteinRatio(normalizedLeft, normalizedRight), TokenJaccard(normalizedLeft, normalizedRight));
    }

    /// <summary>
    /// Returns the best similarity between a set of local artist names and a track's
    /// artist credits, where either side can be a single "A, B" joined string or one
    /// name already split. Comparing at the individual-artist level (rather than each
    /// side as one big concatenation) lets a tidy file tag like "Nightwish" match a Yandex
    /// credit of "Tarja, Floor Jansen, Troy Donockley, Nightwish" and not be dragged down
    /// by the featured guests' names adding edit distance to the whole string.
    /// </summary>
    public static double ArtistSimilarity(IEnumerable<string> left, IEnumerable<string> right)
    {
        // Takes the best single pair; if either side yields no names, the result is 0.
        var leftSingles = left.SelectMany(SplitArtists).ToArray();
        var rightSingles = right.SelectMany(SplitArtists).ToArray();

        var best = 0.0;
        foreach (var l in leftSingles)
        {
            foreach (var r in rightSingles)
            {
                best = Math.Max(best, Similarity(l, r));
            }
        }

        return best;
    }

    /// <summary>
    /// Splits a comma-separated artist credit ("Tarja, Floor Jansen") into its individual
    /// trimmed entries, dropping empties. Anything outside commas (e.g. a band name with an
    /// "&amp;") is left untouched.
    /// </summary>
    public static IEnumerable<string> SplitCommaSeparated(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.Length > 0)
            {
                yield return part;
            }
        }
    }

    /// <summary>
    /// Splits an artist credit that can be formatted either Yandex-style
    /// ("Ай Трупы, Ано Диама") or the loose local format files often use
    /// ("Ай Трупы, Ано Диама, Di &amp; Ankha") into its individual names, trimmed
    /// and with empties dropped. Unlike <see cref="SplitCommaSeparated"/>, also
    /// splits on " &amp; " / " and " / " feat. " — the Yandex client deliberately
    /// does NOT do this for its own credits (a band called "Flint &amp; Steel"
    /// would otherwise be wrongly broken up), but for local-tag comparison,
    /// where the user's tagging convention may join featured artists with "&amp;"
    /// rather than a comma, it is the right call.
    /// </summary>
    public static IEnumerable<string> SplitArtists(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        // " feat. " is replaced before " feat " so the dot is not left on a name. " and " is
        // matched case-insensitively, so "Simon AND Garfunkel" also splits.
        var normalized = value
            .Replace(" & ", ", ", StringComparison.Ordinal)
            .Replace(" and ", ", ", StringComparison.OrdinalIgnoreCase)
            .Replace(" feat. ", ", ", StringComparison.OrdinalIgnoreCase)
            .Replace(" feat ", ", ", StringComparison.OrdinalIgnoreCase);

        foreach (var part in normalized.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.Length > 0)
            {
                yield return part;
            }
        }
    }

    private static double LevenshteinRatio(string a, string b)
    {
        var distance = Levenshtein(a, b);
        var max = Math.Max(a.Length, b.Length);
        return max == 0 ? 1.0 : 1.0 - ((double)distance / max);
    }

    // Standard two-row DP; fine for typical track/artist string lengths.
    private static int Levenshtein(string a, string b)
    {
        if (a.Length == 0)
        {
            return b.Length;
        }

        if (b.Length == 0)
        {
            return a.Length;
        }

        // Only two rows are kept, so memory is proportional to b's length. The swap after each row
        // leaves the latest row in previous, which is why previous is read at the end.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];

        for (var j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;

            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        return previous[b.Length];
    }

    private static double TokenJaccard(string a, string b)
    {
        var left = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var right = b.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (left.Length == 0 || right.Length == 0)
        {
            return 0;
        }

        // Intersect and Union deduplicate, so a word repeated on either side counts once.
        var intersection = left.Intersect(right, StringComparer.Ordinal).Count();
        var union = left.Union(right, StringComparer.Ordinal).Count();
        return union == 0 ? 0 : (double)intersection / union;
    }

    [GeneratedRegex(@"\([^)]*\)", RegexOptions.CultureInvariant)]
    private static partial Regex ParenthesesRegex();

    [GeneratedRegex(@"\[[^\]]*\]", RegexOptions.CultureInvariant)]
    private static partial Regex BracketsRegex();

    [GeneratedRegex(@" feat(uring)?\b", RegexOptions.CultureInvariant)]
    private static partial Regex FeaturingRegex();
}
