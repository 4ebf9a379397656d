/*
 * Splits a bulk suppression add into newly added and already listed addresses.
 */
using System.Collections.Generic;

namespace GARNODOR.Services.Marketing.Email;

public sealed record SuppressionBulkAddResult(IReadOnlyList<string> Added, IReadOnlyList<string> AlreadyListed);
