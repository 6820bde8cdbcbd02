namespace Meltavex.Instrumentation
{

using System;

internal class DateTimeFormatHelper
{
    /// <summary>
    /// Gets the local TimeZone string based on the first letters of the current timezone. 
    /// </summary>
    private static System.TimeZone _Current = System.TimeZone.CurrentTimeZone;
    private static string _CurrentString = null;

    public static string LocalTimeZoneAbbreviation
    {
        get
        {
            // only get the string when needed.
            if (ReferenceEquals(_Current, TimeZone.CurrentTimeZone) == false
                || string.IsNullOrEmpty(_CurrentString))
            {
                _Current = System.TimeZone.CurrentTimeZone;
                _CurrentString = GetTimeZoneAbbreviation(_Current);
            }
            return _CurrentString;
        }
    }

    /// <summary>
    /// The timeZone argument is never read; the abbreviation always comes from the current time
    /// zone.
    /// </summary>
    public static string GetTimeZoneAbbreviation(TimeZone timeZone)
    {
        var timezoneBuilder = new System.Text.StringBuilder();

        // For the current time zone, this will convert "Eastern Standard" to "EST"
        foreach (var token in System.TimeZone.CurrentTimeZone.StandardName.Split(new[] { " " }, System.StringSplitOptions.RemoveEmptyEntries))
            timezoneBuilder.Append(token.ToUpper()[0]);
        return timezoneBuilder.ToString();
    }
}

}
