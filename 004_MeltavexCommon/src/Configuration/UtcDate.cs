/*
 * Normalizes timestamps to UTC: Local and Unspecified kinds go through ToUniversalTime, which
 * treats Unspecified as local time, while Utc values and null pass through unchanged.
 */
using System;

namespace Meltavex.Common.Configuration
{
    public static class UtcDate
    {
        public static DateTime? GetUtcDateTime(DateTime? dateTime)
        {
            return (dateTime.HasValue) ? GetUtcDateTime(dateTime.Value) : null as DateTime?;
        }

        public static DateTime GetUtcDateTime(DateTime dateTime)
        {
            return (dateTime.Kind == DateTimeKind.Local) ? dateTime.ToUniversalTime() : (dateTime.Kind == DateTimeKind.Unspecified) ? dateTime.ToUniversalTime() : dateTime;
        }
    }
}
