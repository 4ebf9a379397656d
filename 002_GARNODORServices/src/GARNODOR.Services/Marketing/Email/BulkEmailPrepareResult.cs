using GARNODOR.Core.Entities;
using GARNODOR.Core.Marketing;

namespace GARNODOR.Services.Marketing.Email;

/// <summary>Who a bulk campaign can go to, and how many were left out and why.</summary>
public class BulkEmailPrepareResult
{
    public int? ExcludedTemplateId { get; set; }
    public int MissingEmailCount { get; set; }
    public int InvalidEmailCount { get; set; }
    public int DuplicateCount { get; set; }
    public int SuppressedCount { get; set; }
    public int AlreadySentTemplateCount { get; set; }
    public List<Business> Sendable { get; } = new();
    public List<Business> SuppressedBusinesses { get; } = new();
    public List<Business> AlreadySentTemplateBusinesses { get; } = new();
    public StatusCrmRule? StatusRule { get; set; }
}
