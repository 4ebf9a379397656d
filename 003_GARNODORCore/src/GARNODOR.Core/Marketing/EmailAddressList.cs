using System.Text.RegularExpressions;

namespace GARNODOR.Core.Marketing;

/// <summary>
/// Splits pasted text into a clean list of email addresses. People paste these lists from chat
/// msgs, PDFs, and signatures, so entries can arrive joined by commas, semicolons, spaces, or
/// line breaks, padded with quotes or brackets, or typed as <c>Jane &lt;jane@example.com&gt;</c>
/// or <c>mailto:jane@example.com</c>. This cleans those, de-duplicates case-insensitively (keeping
/// first-seen order), and sets aside anything that is not a valid email address.
/// </summary>
public static class EmailAddressList
{
    private static readonly char[] Separators = { ' ', '\t', '\r', '\n', ',', ';' };
    /// <summary>
    /// Trimmed from both ends only, which also strips a full stop or colon that prose left at the
    /// end.
    /// </summary>
    private static readonly char[] EdgeJunk = { '<', '>', '"', '\'', '(', ')', '[', ']', '.', ':' };

    // A plain address: no spaces, one @, a dotted domain. This is deliberately strict;
    // looser "close enough" text stays behind as NotEmails.
    private static readonly Regex ValidEmail = new(
        @"^[A-Za-z0-9._%+'\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}$",
        RegexOptions.CultureInvariant);

    public static EmailAddressListResult Parse(string? text)
    {
        var emails = new List<string>();
        var notEmails = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only pieces holding an @ are considered; rejected pieces are reported as typed.
        foreach (var raw in (text ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!raw.Contains('@'))
            {
                continue;
            }

            var candidate = raw.Trim(EdgeJunk);
            if (candidate.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                // Seven is the length of "mailto:"; edge junk is trimmed again because a quote or
                // bracket can sit right after the prefix.
                candidate = candidate[7..].Trim(EdgeJunk);
            }

            if (!ValidEmail.IsMatch(candidate))
            {
                // Rejected pieces are deduplicated by exact text, case-sensitively, unlike
                // accepted addresses.
                if (!notEmails.Contains(raw))
                {
                    notEmails.Add(raw);
                }
            }
            else if (seen.Add(candidate))
            {
                emails.Add(candidate);
            }
        }

        return new EmailAddressListResult(emails, notEmails);
    }
}

/// <param name="Emails">Distinct emails, in first-seen order.</param>
/// <param name="NotEmails">Entries with an @ that are not valid addresses, in first-seen order.</param>
public sealed record EmailAddressListResult(
    IReadOnlyList<string> Emails,
    IReadOnlyList<string> NotEmails);
