/*
 * A plain display row for a business timeline entry, holding preformatted text fields that default
 * to empty.
 */
namespace GARNODOR.App.ViewModels.Businesses;



public class BusinessTimelineItemViewModel

{

    public string Title { get; set; } = "";



    public string Description { get; set; } = "";



    public string Time { get; set; } = "";



    public string Type { get; set; } = "";

}
