/*
 * A notification record that by default gets a fresh Id and local creation time; TimeDisplay
 * renders that time on a 12-hour clock.
 */
namespace GARNODOR.App.Services;



public class AppNotification

{

    public Guid Id { get; set; } = Guid.NewGuid();



    public string Level { get; set; } = "Info";



    public string Title { get; set; } = "";



    public string Message { get; set; } = "";



    public DateTime CreatedAt { get; set; } = DateTime.Now;



    public string TimeDisplay => CreatedAt.ToString("hh:mm tt");

}
