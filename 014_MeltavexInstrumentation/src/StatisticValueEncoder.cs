/*
 * Turns string, DateTime, double and long values into tagged text and back. An encoded value is a
 * one-letter type tag, the separator character '\x02', and then the value written in the invariant
 * culture, so the long 42 becomes L, the separator, then 42. DateTimes are written in UTC with the
 * "u" pattern, followed by '^', the local UTC offset in hours and the time zone name; decoding
 * drops everything from '^' on. DecodeValue returns any text that is not in this shape, or that
 * does not parse for its tag, unchanged.
 */
using System;
using System.Globalization;

namespace Meltavex.Instrumentation
{
    public static class StatisticValueEncoder
    {
        public const char TypeValueSeparator = '\x02';
        public const char DateTimeInfoSeparator = '^';
        internal const char DateTimeTypeID = 'D';
        internal const char StringTypeID = 'S';
        internal const char LongTypeID = 'L';
        internal const char DoubleTypeID = 'F';

        public static object DecodeValue(string Value)
        {
            // Text shorter than two characters, or without the separator at index 1, counts as
            // plain text and is returned as is, so untagged values decode to themselves.
            if (string.IsNullOrEmpty(Value) || Value.Length < 2) return Value;

            // Make sure it has a seperator at the correct place in the string.
            if (Value[1] != TypeValueSeparator) return Value;

            string restOfValue = Value.Substring(2);
            switch (Value[0])
            {
                case DateTimeTypeID:
                    //strip off the timezone info
                    if (restOfValue.Contains(DateTimeInfoSeparator.ToString()))
                        restOfValue = restOfValue.Substring(0, restOfValue.IndexOf(DateTimeInfoSeparator));
                    // The remaining text must match the "u" pattern exactly and is read as UTC; if
                    // parsing fails, the whole original tagged text comes back, not the stripped
                    // part.
                    DateTime dateTime;
                    return DateTime.TryParseExact(restOfValue, "u", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dateTime)
                        ? dateTime
                        : Value;
                case DoubleTypeID:
                    double doubleValue;
                    // Exponents are allowed, so a value that "R" writes as "1E+20" parses back.
                    // NaN and Infinity fall back to the raw string.
                    return double.TryParse(restOfValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out doubleValue)
                        ? doubleValue
                        : Value;
                case LongTypeID:
                    long longValue;
                    // Only an optional leading sign is allowed; digits beyond the long range make
                    // TryParse fail, so the raw tagged text is returned.
                    return long.TryParse(restOfValue, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out longValue)
                        ? longValue
                        : Value;
                case StringTypeID:
                    // String values come back with the tag and separator removed.
                    return restOfValue;
                default:
                    return Value;
            }
        }

        public static string EncodeValue(string value)
        {
            return StringToString(value);
        }
        public static string EncodeValue(DateTime value)
        {
            return DateTimeToString(value);
        }
        public static string EncodeValue(double value)
        {
            return DoubleToString(value);
        }
        public static string EncodeValue(long value)
        {
            return LongToString(value);
        }

        private static string LongToString(long value)
        {
            return string.Format("{0}{1}{2}", LongTypeID, TypeValueSeparator, value.ToString(CultureInfo.InvariantCulture));
        }

        private static string StringToString(string value)
        {
            // string.Format writes a null value as empty text, so null and "" encode alike and
            // both decode as "".
            return string.Format("{0}{1}{2}", StringTypeID, TypeValueSeparator, value);
        }

        private static string DateTimeToString(DateTime value)
        {
            // An Unspecified kind is rejected because converting it to UTC would mean assuming a
            // zone.
            if (value.Kind == DateTimeKind.Unspecified) throw new NotSupportedException("DateTimes as parts of statistics must have a DateTime.Kind other than unspecified.");

            var utcValue = value.ToUniversalTime();

            var localTime = value.ToLocalTime();
            // The offset is taken for the value's own local time, so across a daylight-saving
            // change it can differ from the current offset; "R" writes fractional offsets such as
            // 5.5 in full.
            var tzoffset = TimeZone.CurrentTimeZone.GetUtcOffset(localTime).TotalHours.ToString("R", CultureInfo.InvariantCulture);
            var timezone = TimeZone.CurrentTimeZone.IsDaylightSavingTime(localTime) ? TimeZone.CurrentTimeZone.DaylightName : TimeZone.CurrentTimeZone.StandardName;
            // The zone name follows the offset with no separator between them; DecodeValue
            // discards this whole suffix, so it only informs readers of the raw text.
            var bogusDateTimeValue = utcValue.ToString("u", CultureInfo.InvariantCulture) + DateTimeInfoSeparator + tzoffset + timezone;

            return string.Format("{0}{1}{2}", DateTimeTypeID, TypeValueSeparator, bogusDateTimeValue);
        }

        private static string DoubleToString(double value)
        {
            // "R" writes enough digits for DecodeValue to parse back the same double.
            return string.Format("{0}{1}{2}", DoubleTypeID, TypeValueSeparator, value.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
