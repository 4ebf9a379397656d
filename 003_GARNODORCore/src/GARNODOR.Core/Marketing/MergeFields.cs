using GARNODOR.Core.Entities;

namespace GARNODOR.Core.Marketing;

/// <summary>
/// Available {{merge field}} tokens for emails and direct mail. Rendering is a case-insensitive
/// substring replace — people will write {{firstname}}, and an unfilled token would name the
/// recipient wrong.
/// </summary>
public static class MergeFields
{
    /// <summary>
    /// The greeting word used when a person record has no name to split out — "Hi there," /
    /// "Hello there,". The per-modality settings (Marketing tab) can swap it for another
    /// greeting word; only the word is replaced, so the rest of the salutation line stays
    /// whatever the author wrote around it.
    /// </summary>
    public const string DefaultFirstNameFallback = "there";

    /// <summary>
    /// Each token listed here needs a matching Replace in Render, or it would reach the output
    /// unchanged.
    /// </summary>
    public static readonly IReadOnlyList<MergeFieldToken> Tokens = new[]
    {
        new MergeFieldToken("{{FirstName}}", "First name"),
        new MergeFieldToken("{{LastName}}", "Last name"),
        new MergeFieldToken("{{FullName}}", "Full name"),
        new MergeFieldToken("{{BusinessName}}", "Name (business or person)"),
        new MergeFieldToken("{{ContactPerson}}", "Contact person"),
        new MergeFieldToken("{{ContactEmail}}", "Business email"),
        new MergeFieldToken("{{City}}", "City"),
        new MergeFieldToken("{{Province}}", "Province"),
        new MergeFieldToken("{{PostalCode}}", "Postal code"),
        new MergeFieldToken("{{Phone}}", "Phone"),
        new MergeFieldToken("{{Website}}", "Website"),
        new MergeFieldToken("{{Category}}", "Category"),
        new MergeFieldToken("{{Industry}}", "Industry")
    };

    /// <summary>
    /// Replaces each token in <paramref name="template"/> with the matching business field,
    /// using the person first/last name when the record has them, else a split of
    /// BusinessName (people) or ContactPerson (businesses). For a person, <c>{{BusinessName}}</c>
    /// and the name tokens agree — both are the person's own name, which is what makes letters,
    /// invoices, and statements address the right recipient.
    /// </summary>
    public static string Render(string template, Business business)
    {
        return Render(template, business, DefaultFirstNameFallback);
    }

    /// <summary>
    /// Same as <see cref="Render(string,Business)"/>, with the fallback greeting word chosen by
    /// the caller; a blank word falls back to <see cref="DefaultFirstNameFallback"/>.
    /// </summary>
    public static string Render(string template, Business business, string firstNameFallback)
    {
        if (string.IsNullOrEmpty(template))
        {
            // A null template comes back as an empty string; an empty one comes back as is.
            return template ?? "";
        }

        if (business is null)
        {
            // Without a business the tokens are left in place, not blanked.
            return template;
        }

        var (first, last) = NameParts(business);
        // Example: with no name and a fallback of "friend", "Hi {{FirstName}}," renders "Hi
        // friend,"; a blank fallback gives "Hi there,".
        var fallbackWord = string.IsNullOrWhiteSpace(firstNameFallback)
            ? DefaultFirstNameFallback
            : firstNameFallback.Trim();
        // FullName is built from the same parts, so it always agrees with the FirstName and
        // LastName output.
        var full = RecordTypes.ComposeName(first, last);

        // Only FirstName and FullName fall back to the greeting word; LastName becomes empty. A
        // null field value removes its token, since string.Replace treats a null replacement as
        // empty.
        return template
            .Replace("{{FirstName}}", first.Length > 0 ? first : fallbackWord, StringComparison.OrdinalIgnoreCase)
            .Replace("{{LastName}}", last, StringComparison.OrdinalIgnoreCase)
            .Replace("{{FullName}}", full.Length > 0 ? full : fallbackWord, StringComparison.OrdinalIgnoreCase)
            .Replace("{{BusinessName}}", business.BusinessName, StringComparison.OrdinalIgnoreCase)
            .Replace("{{ContactPerson}}", business.ContactPerson, StringComparison.OrdinalIgnoreCase)
            .Replace("{{ContactEmail}}", business.Email, StringComparison.OrdinalIgnoreCase)
            .Replace("{{City}}", business.City, StringComparison.OrdinalIgnoreCase)
            .Replace("{{Province}}", business.Province, StringComparison.OrdinalIgnoreCase)
            .Replace("{{PostalCode}}", business.PostalCode, StringComparison.OrdinalIgnoreCase)
            .Replace("{{Phone}}", business.Phone, StringComparison.OrdinalIgnoreCase)
            .Replace("{{Website}}", business.Website, StringComparison.OrdinalIgnoreCase)
            .Replace("{{Category}}", business.Category, StringComparison.OrdinalIgnoreCase)
            .Replace("{{Industry}}", business.Industry, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the first/last parts for <see cref="Render(string,Business,string)"/>: explicit
    /// person fields first; otherwise a split of BusinessName (people) or ContactPerson
    /// (businesses).
    /// </summary>
    public static (string First, string Last) NameParts(Business business)
    {
        if (business.IsPerson)
        {
            // Either explicit part is enough; a blank one comes back empty, so a missing first
            // name uses the fallback word.
            if (!string.IsNullOrWhiteSpace(business.FirstName) ||
                !string.IsNullOrWhiteSpace(business.LastName))
            {
                return (business.FirstName.Trim(), business.LastName.Trim());
            }

            return RecordTypes.SplitName(business.BusinessName);
        }

        // A business is addressed through its contact person, never through the business name
        // itself.
        return RecordTypes.SplitName(business.ContactPerson);
    }
}

/// <summary>A merge token and the label shown for it in the editor.</summary>
public sealed class MergeFieldToken
{
    public MergeFieldToken(string token, string label)
    {
        Token = token;
        Label = label;
    }

    public string Token { get; }

    public string Label { get; }
}
