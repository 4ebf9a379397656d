namespace GARNODOR.Core.Importing.Duplicates;

/// <summary>An existing business, reduced to the fields an incoming record is compared on.</summary>
public class DuplicateCandidate
{
    public int ExistingBusinessId { get; set; }

    public string BusinessName { get; set; } = "";

    public string CorporationNumber { get; set; } = "";

    public string Address { get; set; } = "";

    public string City { get; set; } = "";

    public string Province { get; set; } = "";

    public string PostalCode { get; set; } = "";

    public string Phone { get; set; } = "";

    public string Email { get; set; } = "";

    public string Website { get; set; } = "";

    public string ContactPerson { get; set; } = "";

    public string MobileNo { get; set; } = "";

    public string FaxNo { get; set; } = "";

    public string Other1 { get; set; } = "";

    public string Other2 { get; set; } = "";

    public string Other3 { get; set; } = "";
}
