using System;
using System.Globalization;
using System.Text;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// A static class class that provides functionality to encode and decode diagnostic values.
    /// </summary>
    public static class ValueEncoder
    {
        /// <summary>
        /// The encoded form is one type character, this separator, then the payload. For example,
        /// long 42 becomes 'L', '\x02', "42".
        /// </summary>
        public const char TypeValueSeparator = '\x02';
        public const char DateTimeInfoSeparator = '^';

        internal const char DateTimeTypeID = 'D';
        internal const char StringTypeID = 'S';
        internal const char LongTypeID = 'L';
        internal const char DoubleTypeID = 'F';
        internal const char TimeSpanTypeID = 'T';
        /// <summary>
        /// These sentinels stand for DateTime.MaxValue and MinValue, which cannot be converted to
        /// UTC like other values.
        /// </summary>
        internal const string MaxTime = "MAX";
        internal const string MinTime = "MIN";

        /// <summary>
        /// Decodes a value from a stringified version.
        /// </summary>
        /// <param name="value">The value to decode.</param>
        /// <returns>A decoded object.</returns>
        public static object DecodeValue(string value)
        {
            object decoded;

            // Null, empty and one-character strings are returned as they are, since they cannot
            // carry a tag.
            if (String.IsNullOrEmpty(value) || value.Length < 2)
            {
                decoded = value;
            }
            else if (value[1] != TypeValueSeparator)
            {
                decoded = value;
            }
            else
            {
                // final stringified value
                string stringValue = value.Substring(2);

                // Any unknown tag or failed parse yields the whole original string, tag and
                // separator included. Callers must therefore check the runtime type of the result.
                switch (value[0])
                {
                    
                    case DateTimeTypeID :
                        DateTime dateTimeValue;
                        // Everything from '^' on is dropped, so the offset and zone name written
                        // by the encoder never affect the decoded value.
                        if (stringValue.Contains(DateTimeInfoSeparator.ToString()))
                        {
                            //The DateTimeInfoSeparator and everything following it are an optional time zone definition
                            //and should be truncated off of the date
                            stringValue = stringValue.Substring(0, stringValue.IndexOf(DateTimeInfoSeparator));
                        }
                        // AdjustToUniversal makes the result's Kind Utc, whatever offset the text
                        // carried.
                        if (DateTime.TryParseExact(stringValue, "o", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dateTimeValue))
                        {
                            decoded = dateTimeValue;
                        }
                        else if (stringValue == MaxTime)
                        {
                            decoded = DateTime.MaxValue;
                        }
                        else if (stringValue == MinTime)
                        {
                            decoded = DateTime.MinValue;
                        }
                        else
                        {
                            decoded = value;
                        }
                        break;
                    case DoubleTypeID :
                        double doubleValue;
                        
						if (Double.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue)) {
                            decoded = doubleValue;
                        } else {
						    decoded = value;
					    }

						break;
                    
					case LongTypeID : 
                        long longValue;
                        
						// Only a leading sign is allowed, with no spaces or group separators,
						// which matches the invariant output of LongToString. Values outside the
						// long range fail and come back as the raw string.
						if (Int64.TryParse(stringValue, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out longValue)) {
                            decoded = longValue;
                        } else { 
						    decoded = value;
						}
						break;
                    
					case StringTypeID :
                        decoded = stringValue;
                        break;
                    
					case TimeSpanTypeID:
                        TimeSpan timeSpanValue;
                        
						// The payload comes from TimeSpan.ToString(), for example
						// "1.02:03:04.5000000".
						if (TimeSpan.TryParse(stringValue, out timeSpanValue)) {
                            decoded = timeSpanValue;
                        } else { 
						    decoded = value;
						}

						break;
                    
					default :
                        decoded = value;
                        break;
                }
            }

            return decoded;
        }

        /// <summary>
        /// Encodes a value as a string.
        /// </summary>
        /// <param name="value">The value to encode.</param>
        /// <returns>A string representation of the value.</returns>
        public static string EncodeValue(string value)
        {
            return StringToString(value);
        }

        /// <summary>
        /// Encodes a value as a string.
        /// </summary>
        /// <param name="value">The value to encode.</param>
        /// <returns>A string representation of the value.</returns>
        public static string EncodeValue(DateTime value)
        {
            return DateTimeToString(value);
        }

        /// <summary>
        /// Encodes a value as a string.
        /// </summary>
        /// <param name="value">The value to encode.</param>
        /// <returns>A string representation of the value.</returns>
        public static string EncodeValue(double value)
        {
            return DoubleToString(value);
        }

        /// <summary>
        /// Encodes a value as a string.
        /// </summary>
        /// <param name="value">The value to encode.</param>
        /// <returns>A string representation of the value.</returns>
        public static string EncodeValue(long value)
        {
            return LongToString(value);
        }

        /// <summary>
        /// Encodes a value as a string.
        /// </summary>
        /// <param name="value">The value to encode.</param>
        /// <returns>A string representation of the value.</returns>
        public static string EncodeValue(TimeSpan value)
        {
            return TimeSpanToString(value);
        }

        /// <summary>
        /// Encodes a long value as a string.
        /// </summary>
        /// <param name="value">The long to convert.</param>
        /// <returns>A stringified version of the value.</returns>
        private static string LongToString(long value)
        {
            return new StringBuilder().Append(LongTypeID).Append(TypeValueSeparator).Append(value.ToString(CultureInfo.InvariantCulture)).ToString();
        }

        /// <summary>
        /// Encodes a string value as a string.
        /// </summary>
        /// <param name="value">The string to convert.</param>
        /// <returns>A stringified version of the value.</returns>
        private static string StringToString(string value)
        {
            // A null string appends nothing, so null and empty encode the same and both decode to
            // an empty string.
            return new StringBuilder().Append(StringTypeID).Append(TypeValueSeparator).Append(value).ToString();
        }

        /// <summary>
        /// Encodes a DateTime value as a string.
        /// </summary>
        /// <param name="value">The dateTime to convert.</param>
        /// <returns>A stringified version of the value.</returns>
        private static string DateTimeToString(DateTime value)
        {
            // Only Unspecified-kind DateTime.MaxValue and MinValue are written as the MAX and MIN
            // sentinels, because == compares ticks alone. Any other Unspecified value throws. A
            // Max or Min with Utc or Local kind goes through the normal path as a timestamp.
            if (value.Kind == DateTimeKind.Unspecified)
            {
                if (value == DateTime.MaxValue)
                {
                    return new StringBuilder().Append(DateTimeTypeID).Append(TypeValueSeparator).Append(MaxTime).ToString();
                }
                if (value == DateTime.MinValue)
                {
                    return new StringBuilder().Append(DateTimeTypeID).Append(TypeValueSeparator).Append(MinTime).ToString();
                }
                throw new NotSupportedException("DateTimes for diagnostic property values must have a DateTime.Kind other than unspecified.");
            }
            else
            {
                //Calculate the UTC and Local versions as well as the UTC offset so that round trip conversions are
                //safe from * seconds and * hour offsets
                DateTime utcDateTime = value.ToUniversalTime();
                DateTime localDateTime = value.ToLocalTime();
                // This is the local offset in hours in round-trip form, such as "-5" or "5.5". The
                // zone name is appended with no separator between them, as in "-5Eastern Standard
                // Time".
                string utcOffset = TimeZoneInfo.Local.GetUtcOffset(localDateTime).TotalHours.ToString("R", CultureInfo.InvariantCulture);
                // The daylight name is used only when the local time falls in daylight saving
                // time.
                string timeZoneAbbreviation = TimeZoneInfo.Local.IsDaylightSavingTime(localDateTime) ? TimeZoneInfo.Local.DaylightName : TimeZoneInfo.Local.StandardName;

                // The UTC time in "o" format ends in "Z", and the decoder keeps only this part.
                // The '^' suffix is written but never read back.
                string dateString = utcDateTime.ToString("o", CultureInfo.InvariantCulture) + DateTimeInfoSeparator + utcOffset + timeZoneAbbreviation;
                return new StringBuilder().Append(DateTimeTypeID).Append(TypeValueSeparator).Append(dateString).ToString();
            }
        }

        /// <summary>
        /// Encodes a double value as a string.
        /// </summary>
        /// <param name="value">The double to convert.</param>
        /// <returns>A stringified version of the value.</returns>
        private static string DoubleToString(double value)
        {
            // "R" keeps enough digits for the Float parse in DecodeValue to give back the same
            // double.
            return new StringBuilder().Append(DoubleTypeID).Append(TypeValueSeparator).Append(value.ToString("R", CultureInfo.InvariantCulture)).ToString();
        }

        /// <summary>
        /// Encodes a TimeSpan value as a string.
        /// </summary>
        /// <param name="value">The TimeSpan to convert.</param>
        /// <returns>A stringified version of the value.</returns>
        private static string TimeSpanToString(TimeSpan value)
        {
            return new StringBuilder().Append(TimeSpanTypeID).Append(TypeValueSeparator).Append(value.ToString()).ToString();
        }

        static private string _CurrentString;

        public static string LocalTimeZoneAbbreviation
        {
            get
            {
                // The abbreviation is computed once and cached. A blank result is computed again
                // on every call.
                if (String.IsNullOrWhiteSpace(_CurrentString)) _CurrentString = GetTimeZoneAbbreviation(TimeZoneInfo.Local);
                return _CurrentString;
            }
        }

        /// <summary>
        /// Takes the upper-cased first letter of each word of the standard name, for example
        /// "Eastern Standard Time" becomes "EST". The standard name is used even during daylight
        /// saving time.
        /// </summary>
        public static string GetTimeZoneAbbreviation(TimeZoneInfo timeZone)
        {
            StringBuilder builder = new StringBuilder();
            foreach (string s in timeZone.StandardName.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries))
            {
                builder.Append(s.ToUpper()[0]);
            }

            return builder.ToString();
        }
    }
}
