namespace GARNODOR.Core.Search;

/// <summary>
/// Normalizes business fields into the search/duplicate column set
/// (PRD §27.3): lowercase, trim, collapse spaces; phone digits only;
/// website without scheme/www/trailing slash.
/// </summary>
public interface ISearchNormalizationService
{
    /// <summary>Lowercase, trim, collapse internal whitespace.</summary>
    string Normalize(string value);

    /// <summary>Digits only — "555-010-2000" → "5550102000".</summary>
    string NormalizePhone(string value);

    /// <summary>Drops scheme, leading www., and trailing slash; lowercases.</summary>
    string NormalizeWebsite(string value);
}
