/*
 * Converts byte arrays to uppercase hexadecimal text and parses such text back into bytes, with an
 * optional exact-length check that throws ArgumentException carrying the caller's message.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Meltavex.Utilities.Extensions
{
    public static class BaseStringExtensions
    {
        public static string ToEncodedString(byte[] hash, int lengthCheck, string lengthError)
        {
            if (hash == null)
            {
                throw new ArgumentNullException(nameof(hash));
            }
            // A lengthCheck of zero or less skips the check, which is how the unchecked wrappers
            // call this.
            if (lengthCheck > 0 && hash.Length != lengthCheck)
            {
                throw new ArgumentException(lengthError);
            }

            var stringBuilder = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // Each byte becomes two lowercase hex digits, uppercased at the end, so { 0x0A,
                // 0xFF } gives "0AFF".
                stringBuilder.Append(hash[i].ToString("x2"));
            }

            return stringBuilder.ToString().ToUpper();
        }

        public static byte[] FromEncodedString(string inputString, int lengthCheck, string lengthError)
        {
            if (inputString == null)
            {
                throw new ArgumentNullException(nameof(inputString));
            }
            // The length is counted in characters, so 32 characters yields 16 bytes.
            if (lengthCheck > 0 && inputString.Length != lengthCheck)
            {
                throw new ArgumentException(lengthError);
            }

            var result = new List<byte>();
            for (var i = 0; i < inputString.Length; i++)
            {
                // The loop consumes two characters per pass. An odd-length string makes Substring
                // throw ArgumentOutOfRangeException on the last pass, and non-hex characters make
                // Convert.ToByte throw FormatException.
                var s = inputString.Substring(i, 2);
                i++;
                result.Add(Convert.ToByte(s, 16));
            }
            return result.ToArray();
        }

    }
}
