using System.Collections.Generic;
using GARNODOR.Core.Entities;

namespace GARNODOR.Services.Marketing.DirectMail;

/// <summary>
/// Outcome of vetting a batch of selected businesses for a direct-mail run.
/// </summary>
public class DirectMailPrepareResult
{
    public List<Business> Mailable { get; set; } = new();
    public int MissingAddressCount { get; set; }
    public int MissingPostalCodeCount { get; set; }
    public int DuplicateAddressCount { get; set; }
    public int AlreadyMailedThisRunCount { get; set; }
    public List<Business> AlreadyMailedBusinesses { get; set; } = new();
    /// <summary>
    /// Mailable is counted by list size, the other buckets by their counters;
    /// AlreadyMailedBusinesses is not added, so it counts nothing twice.
    /// </summary>
    public int TotalCandidates =>
        Mailable.Count + MissingAddressCount + MissingPostalCodeCount + DuplicateAddressCount + AlreadyMailedThisRunCount;
}
