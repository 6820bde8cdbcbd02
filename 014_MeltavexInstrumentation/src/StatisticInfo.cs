namespace Meltavex.Instrumentation
{
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

/// <summary>
/// This model organizes interaction with the Statistic logging system.
/// </summary>
[Serializable]
[DataContract]
public class StatisticInfo : Stat
{
    /// <summary>
    /// Gets the full name of the statistic, statistic name plus ".", plus property name. Example: SystemDrive.Free
    /// </summary>
    public string GetFullName()
    {
        return string.Format("{0}.{1}", this.Name, this.PropertyName);
    }

    /// <summary> Formats the statistic value as a string using local culture and formatting. </summary>
    public string GetDefaultFormattedString()
    {
        // GetDefaultFormattedString, GetSortableString and GetValue all decode the same
        // EncodedPropertyValue.
        var value = StatisticValueEncoder.DecodeValue(this.EncodedPropertyValue);
        if (value is DateTime)
        {
            var dt = (DateTime)value;
            // The value is converted to local time, and the abbreviation shown is the
            // standard-time one even during daylight time.
            dt = dt.ToLocalTime();
            return string.Format("{0:F} {1}", dt, DateTimeFormatHelper.LocalTimeZoneAbbreviation);
        }

        if (value is long)
            return string.Format("{0:n0}", (long)value);

        if (value is double)
            return string.Format("{0:n}", (double)value);

        // Any other decoded type falls back to ToString. A null decoded value throws
        // NullReferenceException here.
        return value.ToString();
    }

    /// <summary> Formats the value of the statistic as a string that sorts in the order of the values. </summary>
    public string GetSortableString()
    {
        var value = StatisticValueEncoder.DecodeValue(this.EncodedPropertyValue);
        if (value is DateTime)
            return string.Format("{0:yyyyMMddHHmmssfffff}", value);

        if (value is long)
            return string.Format("{0:000000000000000}", value);

        if (value is double)
            return string.Format("{0:000000000000000.##########}", value);

        double temp;
        // Only the "Archive Counts" statistic has numeric strings padded. Strings from other
        // statistics sort as plain text.
        if (value is string && Name.Equals("Archive Counts", StringComparison.InvariantCultureIgnoreCase)
            && double.TryParse((string)value, out temp))
            return string.Format("{0:000000000000000.##########}", temp);

        return value.ToString();
    }

    [DataMember]   public string SiteCode { get; set; }

    public object GetValue()
    {
        return StatisticValueEncoder.DecodeValue(this.EncodedPropertyValue);
    }
}

}
