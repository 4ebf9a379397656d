using System.ComponentModel.DataAnnotations.Schema;

namespace GARNODOR.Core.Entities;

/// <summary>
/// A business or a person (see <see cref="RecordType"/>): the central CRM record. The column
/// names are also used by the BusinessSearchIndex full-text table and its triggers.
/// </summary>
public class Business
{
    public int Id { get; set; }

    /// <summary>Business | Person (<see cref="RecordTypes"/>).</summary>
    public string RecordType { get; set; } = RecordTypes.Business;

    /// <summary>The business name, or for a person the composed first and last name.</summary>
    public string BusinessName { get; set; } = "";

    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";

    public string BusinessNumber { get; set; } = "";
    public string CorporationNumber { get; set; } = "";
    public string BusinessType { get; set; } = "";
    public string NaicsCode { get; set; } = "";

    /// <summary>The full address line as imported; <see cref="Street"/> holds the street part.</summary>
    public string? Address { get; set; }

    public string Street { get; set; } = "";
    public string City { get; set; } = "";
    public string Province { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Country { get; set; } = "";

    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Website { get; set; } = "";
    public string ContactPerson { get; set; } = "";
    public string MobileNo { get; set; } = "";
    public string FaxNo { get; set; } = "";

    /// <summary>Free fields whose labels the user names (<c>CustomFieldLabels</c>).</summary>
    public string Other1 { get; set; } = "";
    public string Other2 { get; set; } = "";
    public string Other3 { get; set; } = "";

    public string YouTube { get; set; } = "";
    public string Facebook { get; set; } = "";
    public string WhatsApp { get; set; } = "";
    public string Instagram { get; set; } = "";
    public string XTwitter { get; set; } = "";
    public string LinkedIn { get; set; } = "";
    public string TikTok { get; set; } = "";
    public string WeChat { get; set; } = "";
    public string Threads { get; set; } = "";

    public string Category { get; set; } = "";
    public string Industry { get; set; } = "";
    public string Source { get; set; } = "";

    /// <summary>The operating status of the business (<c>BusinessStatusCatalog</c>).</summary>
    public string Status { get; set; } = "Active";

    /// <summary>The sales stage of the record (<c>CrmStatusCatalog</c>).</summary>
    public string CrmStatus { get; set; } = "New";

    public decimal EstimatedOpportunityValue { get; set; }

    /// <summary>The import that created the record, if any.</summary>
    public int? ImportSessionId { get; set; }

    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>The sum of the record's open opportunities, filled in by segment queries; not stored.</summary>
    [NotMapped]
    public decimal PipelineValue { get; set; }

    [NotMapped]
    public bool IsPerson => RecordTypes.IsPerson(RecordType);
}
