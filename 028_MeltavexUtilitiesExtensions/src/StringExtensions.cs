/*
 * Lowercases a string's first character and offers hex encoding and decoding of bytes without any
 * length check.
 */
using System;
namespace Meltavex.Utilities.Extensions
{
    public static class StringExtensions
    {
        public static string ToCamelCase(this string value)
        {
            // An empty string is returned as is; a null value throws NullReferenceException.
            if (value.Length == 0) return value;
            // "FooBar" becomes "fooBar"; only the first character changes.
            return Char.ToLowerInvariant(value[0]) + value.Substring(1);
        }

        public static string ToEncodedString(this byte[] hash)
        {
            return BaseStringExtensions.ToEncodedString(hash, 0, string.Empty);
        }

        public static byte[] FromEncodedString(this string inputString)
        {
            // Input must hold an even number of hex characters, or the parse throws.
            return BaseStringExtensions.FromEncodedString(inputString, 0, string.Empty);
        }

    }
}
