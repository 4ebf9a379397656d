/*
 * Turns a business into a match key for the chosen duplicate check, so two businesses that differ
 * only in case, punctuation, formatting or a legal suffix get the same key. KeyFor picks a
 * normalizer by option, and each normalizer returns null when the input has nothing usable to
 * match on. Off and any unknown option also give null, and IsActive and Describe treat them the
 * same way.
 */
using System.Linq;
using System.Text;
using GARNODOR.Core.Entities;

namespace GARNODOR.Core.Businesses;

/// <summary>The duplicate-check matching keys (PRD §20.8).</summary>
public static class DuplicateKeys
{
    public const string Off = "No duplicate check";
    public const string Email = "Duplicate email";
    public const string Phone = "Duplicate phone";
    public const string Name = "Duplicate name";
    public const string Website = "Duplicate website";
    public const string Address = "Duplicate address";

    /// <summary>
    /// Lists Off first, then the five active checks.
    /// </summary>
    public static readonly IReadOnlyList<string> Options =
        [Off, Email, Phone, Name, Website, Address];

    /// <summary>
    /// False for Off and for any string that is not one of the constants.
    /// </summary>
    public static bool IsActive(string option) =>
        option is Email or Phone or Name or Website or Address;

    public static string? KeyFor(string option, Business business) => option switch
    {
        Email => NormalizeEmail(business.Email),
        Phone => NormalizePhone(business.Phone),
        Name => NormalizeName(business.BusinessName),
        Website => NormalizeWebsite(business.Website),
        Address => NormalizeAddress(string.IsNullOrWhiteSpace(business.Address) ? business.Street : business.Address!,
            business.PostalCode),
        _ => null
    };

    public static string Describe(string option) => option switch
    {
        Email => "email",
        Phone => "phone number",
        Name => "name",
        Website => "website",
        Address => "address",
        _ => ""
    };

    public static string? NormalizeEmail(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        return normalized.Length > 0 ? normalized : null;
    }

    /// <summary>Digits only, leading US country code dropped; short numbers don't count.</summary>
    public static string? NormalizePhone(string? value)
    {
        var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
        // For example, "+1 (555) 010-2000" gives digits "15550102000", which has 11 digits
        // starting with 1, so the key is "5550102000". Ten-digit numbers are kept as they are.
        if (digits.Length == 11 && digits[0] == '1') digits = digits[1..];
        // Fewer than seven digits, such as "555-12", gives no key.
        return digits.Length < 7 ? null : digits;
    }

    /// <summary>Lowercase words joined by single spaces; trailing legal suffixes dropped.</summary>
    public static string? NormalizeName(string? value)
    {
        var words = Words(value);
        // The loop stops at one word, so "Acme Co Ltd" becomes "acme" while "Company" alone stays
        // "company".
        while (words.Count > 1 && NameSuffixes.Contains(words[^1]))
        {
            words.RemoveAt(words.Count - 1);
        }
        return words.Count == 0 ? null : string.Join(' ', words);
    }

    /// <summary>Host/path without scheme, "www.", trailing slashes, or case.</summary>
    public static string? NormalizeWebsite(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        foreach (var prefix in new[] { "https://", "http://" })
        {
            if (normalized.StartsWith(prefix, StringComparison.Ordinal))
            {
                normalized = normalized[prefix.Length..];
            }
        }
        if (normalized.StartsWith("www.", StringComparison.Ordinal))
        {
            normalized = normalized[4..];
        }
        var cut = normalized.IndexOfAny(['/', '?', '#']);
        if (cut >= 0) normalized = normalized[..cut];
        normalized = normalized.Trim('.', ' ');
        return normalized.Length > 0 ? normalized : null;
    }

    /// <summary>Street words plus a lowercase alphanumeric postal code; no street → no key.</summary>
    public static string? NormalizeAddress(string? street, string? postalCode)
    {
        var words = Words(street);
        if (words.Count == 0) return null;
        // For example, street "12 Main St." and postal "K1A 0B1" give "12 main st|k1a0b1". A
        // missing postal code still gives a key ending in '|'.
        var postal = new string((postalCode ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return $"{string.Join(' ', words)}|{postal}";
    }

    private static List<string> Words(string? value)
    {
        var builder = new StringBuilder();
        // Any character that is not a letter or digit becomes a space, and empty pieces are
        // dropped when splitting, so "Acme, Inc." yields ["acme", "inc"].
        foreach (var ch in (value ?? "").ToLowerInvariant())
        {
            builder.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
        }
        return builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// An ordinal match is enough because Words has already lower-cased every word before it is
    /// checked here.
    /// </summary>
    private static readonly HashSet<string> NameSuffixes = new(StringComparer.Ordinal)
    {
        "inc", "incorporated", "ltd", "limited", "llc", "llp", "corp", "corporation", "co", "company",
    };
}
