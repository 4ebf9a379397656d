/*
 * Keeps one app-wide display time zone and formats UTC timestamps in it, adding a short zone
 * label. Resolve turns a system zone id into a TimeZoneInfo and falls back to the machine's local
 * zone for blank or unknown ids. Current likewise treats null as local.
 */
using System.Linq;



namespace GARNODOR.App.Services;



public static class AppTimeZoneContext

{

    private static TimeZoneInfo current = TimeZoneInfo.Local;



    public static TimeZoneInfo Current
    {
        get => current;

        set => current = value ?? TimeZoneInfo.Local;
    }



    public static TimeZoneInfo Resolve(string timeZoneId)

    {

        if (string.IsNullOrWhiteSpace(timeZoneId))

        {

            return TimeZoneInfo.Local;

        }



        try

        {

            return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

        }

        catch (TimeZoneNotFoundException)

        {

            return TimeZoneInfo.Local;

        }

        catch (InvalidTimeZoneException)

        {

            return TimeZoneInfo.Local;

        }

    }



    public static string FormatUtc(DateTime utcDateTime, string format = "MMM d, yyyy h:mm tt")

    {

        // Local values are converted to UTC; Unspecified ones are assumed to be UTC already and
        // are not shifted.
        var utc = utcDateTime.Kind == DateTimeKind.Local

            ? utcDateTime.ToUniversalTime()

            : DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);



        var local = TimeZoneInfo.ConvertTimeFromUtc(utc, Current);



        return local.ToString(format) + " " + GetAbbreviation(Current);

    }



    private static string GetAbbreviation(TimeZoneInfo zone)

    {

        var words = zone.Id.Split(' ', StringSplitOptions.RemoveEmptyEntries);



        if (words.Length == 0)

        {

            return "";

        }



        if (zone.Id == "UTC")

        {

            return "UTC";

        }



        // The label is the first letter of each word of the Id, so "Eastern Standard Time" gives
        // "EST".
        return string.Concat(words.Select(w => char.ToUpperInvariant(w[0])));

    }

}
