using GARNODOR.Core.Segmentation;
using GARNODOR.Core.Settings;

namespace GARNODOR.Services.Segmentation;

/// <summary>The segment field catalog: every field the segment repository can filter on.</summary>
public sealed partial class SegmentationService
{
    private static readonly SegmentOperator[] TextOperators =
    {
        SegmentOperator.Equals, SegmentOperator.NotEquals, SegmentOperator.Contains, SegmentOperator.NotContains,
        SegmentOperator.StartsWith, SegmentOperator.EndsWith, SegmentOperator.IsEmpty, SegmentOperator.IsNotEmpty
    };

    private static readonly SegmentOperator[] NumberOperators =
    {
        SegmentOperator.Equals, SegmentOperator.NotEquals, SegmentOperator.GreaterThan, SegmentOperator.GreaterThanOrEqual,
        SegmentOperator.LessThan, SegmentOperator.LessThanOrEqual, SegmentOperator.Between
    };

    private static readonly SegmentOperator[] DateOperators =
    {
        SegmentOperator.Equals, SegmentOperator.OnOrAfter, SegmentOperator.OnOrBefore, SegmentOperator.Between
    };

    private static IReadOnlyList<SegmentFieldDefinition> BuildFields() => new[]
    {
        Text("BusinessName", "Business Name", TextOperators),
        Text("RecordType", "Record Type", new[] { SegmentOperator.Equals, SegmentOperator.NotEquals }),
        Text("FirstName", "First Name", TextOperators),
        Text("LastName", "Last Name", TextOperators),
        Number("KeyDateWithinDays", "Key Date Within (days)", new[] { SegmentOperator.LessThanOrEqual }),
        Text("KeyDateLabel", "Key Date Label", new[] { SegmentOperator.Equals, SegmentOperator.Contains, SegmentOperator.IsEmpty, SegmentOperator.IsNotEmpty }),
        Text("BusinessNumber", "Business Number", TextOperators),
        Text("CorporationNumber", "Corporation Number", TextOperators),
        Text("BusinessType", "Business Type", TextOperators),
        Text("Address", "Address", TextOperators),
        Text("Street", "Street", TextOperators),
        Text("City", "City", TextOperators),
        Text("Province", "Province", TextOperators),
        Text("PostalCode", "Postal Code", TextOperators),
        Text("Phone", "Phone", TextOperators),
        Text("Email", "Email", TextOperators),
        Text("Website", "Website", TextOperators),
        Text("YouTube", "YouTube", TextOperators),
        Text("Facebook", "Facebook", TextOperators),
        Text("WhatsApp", "WhatsApp", TextOperators),
        Text("Instagram", "Instagram", TextOperators),
        Text("XTwitter", "X (Twitter)", TextOperators),
        Text("LinkedIn", "LinkedIn", TextOperators),
        Text("TikTok", "TikTok", TextOperators),
        Text("WeChat", "WeChat", TextOperators),
        Text("Threads", "Threads", TextOperators),
        Text("Category", "Category", TextOperators),
        Text("Industry", "Industry", TextOperators),
        Text("NaicsCode", "NAICS Code", TextOperators),
        Text("Status", "Status", TextOperators),
        Text("CrmStatus", "CRM Status", TextOperators),
        Text("Source", "Source", TextOperators),
        Text("Country", "Country", TextOperators),
        Text("ContactPerson", "Contact Person", TextOperators),
        Text("MobileNo", "Mobile No", TextOperators),
        Text("FaxNo", "Fax No", TextOperators),
        Text("Other1", CustomFieldLabels.Current.Other1, TextOperators),
        Text("Other2", CustomFieldLabels.Current.Other2, TextOperators),
        Text("Other3", CustomFieldLabels.Current.Other3, TextOperators),
        Number("EstimatedOpportunityValue", "Open Pipeline Value", NumberOperators),
        Number("ManualEstimate", "Estimated Opportunity Value", NumberOperators),
        Number("ImportSessionId", "Import Session", new[]
        {
            SegmentOperator.Equals, SegmentOperator.NotEquals, SegmentOperator.GreaterThan, SegmentOperator.GreaterThanOrEqual,
            SegmentOperator.LessThan, SegmentOperator.LessThanOrEqual, SegmentOperator.IsEmpty, SegmentOperator.IsNotEmpty
        }),
        Date("CreatedAt", "Created", DateOperators),
        Date("UpdatedAt", "Updated", DateOperators),
    };

    private static SegmentFieldDefinition Number(string key, string displayName, IReadOnlyList<SegmentOperator> operators) =>
        new() { Key = key, DisplayName = displayName, ValueType = SegmentValueType.Number, Operators = operators };

    private static SegmentFieldDefinition Date(string key, string displayName, IReadOnlyList<SegmentOperator> operators) =>
        new() { Key = key, DisplayName = displayName, ValueType = SegmentValueType.Date, Operators = operators };
}
