/*
 * Holds the filter values of one named explorer view. The string defaults match the explorer's
 * cleared filter state, so a view that sets only a few fields leaves the rest unfiltered.
 * IsBuiltIn marks views the explorer never saves to preferences and refuses to delete.
 */
using System.Text.Json;
using GARNODOR.App.Commands;
using GARNODOR.App.Services;
using GARNODOR.App.Views.Businesses;
using GARNODOR.Core.Crm;
using GARNODOR.Core.Entities;
using GARNODOR.Services.Businesses;

namespace GARNODOR.App.ViewModels.Businesses;

public class BusinessExplorerSavedFilterViewModel
{
    public string Name { get; set; } = "";
    public string SearchText { get; set; } = "";
    public string City { get; set; } = "";
    public string Province { get; set; } = "";
    public string Status { get; set; } = "";
    public string Category { get; set; } = "";
    public string Source { get; set; } = "";
    public string RecordType { get; set; } = "All types";
    public string DataQuality { get; set; } = "All records";
    public string Duplicates { get; set; } = "No duplicate check";
    public bool IsBuiltIn { get; set; }
}
