/*
 * Applies one set of field changes to many businesses. Each field pairs an Update flag with a
 * value, and ApplyTo copies only the flagged values onto each business passed in. HasChanges and
 * EnabledFieldCount read the same eighteen flags, so HasChanges is true exactly when the count is
 * above zero.
 */
using System.Linq;
using GARNODOR.Core.Entities;

namespace GARNODOR.Core.Businesses;

public sealed class BusinessBulkEditRequest
{
    public bool UpdateCategory { get; set; }
    public bool UpdateIndustry { get; set; }
    public bool UpdateSource { get; set; }
    public bool UpdateCity { get; set; }
    public bool UpdateProvince { get; set; }
    public bool UpdatePhone { get; set; }
    public bool UpdateEmail { get; set; }
    public bool UpdateWebsite { get; set; }
    public bool UpdateBusinessStatus { get; set; }
    public bool UpdateCrmStatus { get; set; }
    public bool UpdateEstimatedOpportunityValue { get; set; }
    /// <summary>
    /// Only used when UpdateEstimatedOpportunityValue is set, and then copied as is. It is the one
    /// flagged value that is not a string, so it is never trimmed.
    /// </summary>
    public decimal EstimatedOpportunityValue { get; set; }
    public bool UpdateCountry { get; set; }
    public bool UpdateContactPerson { get; set; }
    public bool UpdateMobileNo { get; set; }
    public bool UpdateFaxNo { get; set; }
    public bool UpdateOther1 { get; set; }
    public bool UpdateOther2 { get; set; }
    public bool UpdateOther3 { get; set; }

    /// <summary>
    /// Each value is used only when its Update flag is set. With the flag set, an empty or
    /// whitespace value clears the field to "" instead of leaving it unchanged.
    /// </summary>
    public string Category { get; set; } = "";
    public string Industry { get; set; } = "";
    public string Source { get; set; } = "";
    public string City { get; set; } = "";
    public string Province { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Website { get; set; } = "";
    public string BusinessStatus { get; set; } = "";
    public string CrmStatus { get; set; } = "";
    public string Country { get; set; } = "";
    public string ContactPerson { get; set; } = "";
    public string MobileNo { get; set; } = "";
    public string FaxNo { get; set; } = "";
    public string Other1 { get; set; } = "";
    public string Other2 { get; set; } = "";
    public string Other3 { get; set; } = "";

    public bool HasChanges =>
        UpdateCategory || UpdateIndustry || UpdateSource || UpdateCity || UpdateProvince || UpdatePhone ||
        UpdateEmail || UpdateWebsite || UpdateBusinessStatus || UpdateCrmStatus || UpdateEstimatedOpportunityValue ||
        UpdateCountry || UpdateContactPerson || UpdateMobileNo || UpdateFaxNo || UpdateOther1 || UpdateOther2 ||
        UpdateOther3;

    public int EnabledFieldCount => new[]
    {
        UpdateCategory, UpdateIndustry, UpdateSource, UpdateCity, UpdateProvince, UpdatePhone, UpdateEmail,
        UpdateWebsite, UpdateBusinessStatus, UpdateCrmStatus, UpdateEstimatedOpportunityValue, UpdateCountry,
        UpdateContactPerson, UpdateMobileNo, UpdateFaxNo, UpdateOther1, UpdateOther2, UpdateOther3
    }.Count(x => x);

    /// <summary>
    /// Can be called once per business with the same request, since it reads only its own settings
    /// and writes nothing back to them. Unflagged fields of the business keep their values.
    /// </summary>
    public void ApplyTo(Business business)
    {
        ArgumentNullException.ThrowIfNull(business);

        if (UpdateCategory) business.Category = Normalize(Category);
        if (UpdateIndustry) business.Industry = Normalize(Industry);
        if (UpdateSource) business.Source = Normalize(Source);
        if (UpdateCity) business.City = Normalize(City);
        // Province is also upper-cased, so " on " is stored as "ON".
        if (UpdateProvince) business.Province = Normalize(Province).ToUpperInvariant();
        if (UpdatePhone) business.Phone = Normalize(Phone);
        if (UpdateEmail) business.Email = Normalize(Email);
        if (UpdateWebsite) business.Website = Normalize(Website);
        // The request's BusinessStatus is written to the entity's Status property.
        if (UpdateBusinessStatus) business.Status = Normalize(BusinessStatus);
        if (UpdateCrmStatus) business.CrmStatus = Normalize(CrmStatus);
        if (UpdateEstimatedOpportunityValue) business.EstimatedOpportunityValue = EstimatedOpportunityValue;
        if (UpdateCountry) business.Country = Normalize(Country);
        if (UpdateContactPerson) business.ContactPerson = Normalize(ContactPerson);
        if (UpdateMobileNo) business.MobileNo = Normalize(MobileNo);
        if (UpdateFaxNo) business.FaxNo = Normalize(FaxNo);
        if (UpdateOther1) business.Other1 = Normalize(Other1);
        if (UpdateOther2) business.Other2 = Normalize(Other2);
        if (UpdateOther3) business.Other3 = Normalize(Other3);

        // The timestamp is set even when no flag is on, so a request with HasChanges false still
        // marks every business it is applied to as updated.
        business.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Null becomes "", and surrounding whitespace is trimmed, so blank input clears a field and
    /// never stores null.
    /// </summary>
    private static string Normalize(string? value) => value?.Trim() ?? "";
}
