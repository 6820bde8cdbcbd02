/*
 * Checks whether a date falls on a weekday, and formats the span between two dates as whole years,
 * months or days.
 */
using System;

namespace Meltavex.Utilities.Extensions
{
    public static class DateTimeExtensions
    {
		/// <summary>
		/// Tests the day of dt itself: true for Monday through Friday.
		/// </summary>
		public static bool IsTodayWeekday(this DateTime dt) => dt.DayOfWeek != DayOfWeek.Saturday && dt.DayOfWeek != DayOfWeek.Sunday;

        public static string GetRelevantAge(this DateTime currentDate, DateTime birthDate) {
            if (birthDate > currentDate) {
                throw new ArgumentException("birthDate must be earlier than currentDate");
            }

            // Start from the difference in years and subtract one if the birthday hasn't yet come
            // in the current year. Born on the 20th of November, on the 10th of February a year
            // later: the age starts at 1 and drops to 0.
            int age = currentDate.Year - birthDate.Year;
            if (birthDate.Date > currentDate.AddYears(-age)) {
                age--;
            }

            if (age > 0) {
                return $"{age} Y";
            }

            int months;
            // With the age at 0 the dates are under a year apart, so a year change adds 12. In the
            // example, 2 + 12 - 11 = 3, and the day check drops it to 2, giving "2 M".
            if (currentDate.Year != birthDate.Year) {
                months = currentDate.Month + 12 - birthDate.Month;
            }
            else {
                months = currentDate.Month - birthDate.Month;
            }

            if (currentDate.Day < birthDate.Day) {
                months--;
            }
            if (months > 0) {
                return $"{months} M";
            }

            // Under a month the result is the count of whole elapsed days.
            var days = (currentDate - birthDate).Days;
            return $"{days} D";
        }

	}
}
