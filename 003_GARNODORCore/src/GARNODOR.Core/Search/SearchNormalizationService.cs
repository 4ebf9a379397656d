using System.Globalization;
using System.Text;

namespace GARNODOR.Core.Search;

public class SearchNormalizationService : ISearchNormalizationService
{
    public string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        // Lowercasing comes first so the business-term replacements, which match only lowercase
        // words, also catch " Limited".
        var normalized = value.Trim().ToLowerInvariant();

        normalized = RemoveDiacritics(normalized);
        // Splits on the space character only, so tabs and newlines stay in the text.
        normalized = NormalizeWhitespace(normalized);
        // Replacements match substrings that follow a space, not whole words, so a first word is
        // never shortened and "acme companies" becomes "acme coies".
        normalized = NormalizeCommonBusinessTerms(normalized);

        return normalized;
    }

    public string NormalizePhone(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        // Keeps digit characters only, so "+1 (555) 010-0199" becomes "15550100199".
        return new string(value.Where(char.IsDigit).ToArray());
    }

    public string NormalizeWebsite(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        return Normalize(value)
            .Replace("https://", "")
            .Replace("http://", "")
            .Replace("www.", "")
            .TrimEnd('/');
    }

    private static string RemoveDiacritics(string value)
    {
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();

        foreach (var character in normalized)
        {
            // FormD splits an accented letter into its base letter plus combining marks, so
            // dropping NonSpacingMark characters turns "é" into "e".
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    private static string NormalizeWhitespace(string value)
    {
        var parts = value.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", parts);
    }

    private static string NormalizeCommonBusinessTerms(string value)
    {
        return value
            .Replace(" limited", " ltd")
            .Replace(" incorporated", " inc")
            .Replace(" corporation", " corp")
            .Replace(" company", " co")
            .Replace(" street", " st")
            .Replace(" road", " rd")
            .Replace(" avenue", " ave")
            .Replace(" boulevard", " blvd");
    }
}
