namespace GARNODOR.Services.Importing.Duplicates;

/// <summary>
/// Scores two strings from 0 to 1: 1 when equal, 0.90 when one contains the other, otherwise one
/// minus the edit distance over the longer length. A blank on either side scores 0.
/// </summary>
public class SimilarityService : ISimilarityService
{
    // Stop refining as soon as we know this field's score would fall below
    // the lowest MinimumScore threshold used by any rule (Address = 0.70). Anything
    // below this cannot possibly produce a qualifying DuplicateMatchResult anyway, so the
    // extra cycles spent computing the exact low similarity are wasted on hot path work.
    private const double LowestMeaningfulScore = 0.70;

    public double Compare(string? left, string? right)
    {
        return CompareNormalized(Normalize(left), Normalize(right));
    }

    /// <summary>
    /// Hot-path comparison that assumes both inputs are already normalized
    /// (lowercased, punctuation removed, collapsed whitespace). This lets callers normalize a candidate
    /// pair ONCE up-front and reuse that across all rule fields per candidate comparison.
    /// </summary>
    public double CompareNormalized(string? normalizedLeft, string? normalizedRight)
    {
        var left = normalizedLeft;
        var right = normalizedRight;

        if (string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(right))
        {
            return 0;
        }

        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return 0;
        }

        if (left == right)
        {
            return 1.0;
        }

        // Cheap early-out (String.Contains) before any distance computation.
        if (left.Contains(right) || right.Contains(left))
        {
            return 0.90;
        }

        var maxLength = Math.Max(left.Length, right.Length);
        if (maxLength == 0) return 0;

        // Length-difference upper bound (Levenshtein distance can never be less than the difference in lengths).
        // If the best possible score (computed from length difference alone) is already below our interest threshold,
        // we skip the expensive Levenshtein computation entirely.
        var lengthDiff = Math.Abs(left.Length - right.Length);
        // Example: lengths 6 and 10 give a bound of 0.60. That bound is returned as the score
        // without computing the distance, so the result is the bound, not the exact similarity.
        var upperBoundScore = 1.0 - (double)lengthDiff / maxLength;
        if (upperBoundScore < LowestMeaningfulScore)
        {
            return Math.Max(0, upperBoundScore);
        }

        var distance = LevenshteinDistance(left, right);
        // Example: "kitten" and "sitting" pass the bound (0.857), have distance 3, and score 1 -
        // 3/7, about 0.571.
        var raw = 1.0 - (double)distance / maxLength;

        return Math.Max(0, Math.Min(1, raw));
    }

    public string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        // Example: "Acme, Inc." becomes "acme inc".
        return new string(value
            .Trim()
            .ToLowerInvariant()
            // Remove punctuation so trailing or embedded periods/commas do not artificially deflate
            // similarity scores between otherwise-identical business names.
            .Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c))
            .ToArray())
            .Replace("  ", " ");
    }

    private static int LevenshteinDistance(string a, string b)
    {
        // Swap so the smaller string is the column dimension: only 2 × (min + 1) ints are needed
        // (two rolling rows) instead of a full (|a|+1) × (|b|+1) matrix.
        if (b.Length > a.Length)
        {
            (a, b) = (b, a);
        }

        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];

        for (var colIndex = 0; colIndex <= b.Length; colIndex++)
        {
            previous[colIndex] = colIndex;
        }

        for (var aRowIndex = 1; aRowIndex <= a.Length; aRowIndex++)
        {
            current[0] = aRowIndex;

            for (var bColIndex = 1; bColIndex <= b.Length; bColIndex++)
            {
                var cost = a[aRowIndex - 1] == b[bColIndex - 1] ? 0 : 1;

                current[bColIndex] = Math.Min(
                    Math.Min(
                        previous[bColIndex] + 1,
                        current[bColIndex - 1] + 1),
                    previous[bColIndex - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        // Each row ends with a swap, so after the last row the finished values are in previous.
        return previous[b.Length];
    }
}
