/*
 * Input for issuing a license: the customer, the edition (Pro unless set), and optional version,
 * expiry, notes and purchase details, which match the fields of LicenseAdminDetails.
 */
namespace GARNODOR.Core.Licensing;

public sealed class LicenseIssueRequest
{
    public string CustomerName { get; set; } = "";
    public string CustomerEmail { get; set; } = "";
    public string Edition { get; set; } = "Pro";
    public int? LicensedMajorVersion { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public string? Notes { get; set; }
    public string? PaymentProvider { get; set; }
    public string? PaymentReference { get; set; }
    /// <summary>
    /// Amounts are whole cents held as long, and null when not given.
    /// </summary>
    public long? AmountPaidCents { get; set; }
    public string? Currency { get; set; }
    public string? PurchaseType { get; set; }
    public long? TaxAmountCents { get; set; }
    public string? TaxRegion { get; set; }
    public string? TaxLabel { get; set; }
    public string? CouponCode { get; set; }
    public long? DiscountCents { get; set; }
    public string? BuyerBusinessName { get; set; }
    public string? BuyerGstHstNumber { get; set; }
}
