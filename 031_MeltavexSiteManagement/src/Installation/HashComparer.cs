using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Meltavex.SiteManagement.Installation
{
    /// <summary>
    /// This class mostly has Ops in mind.
    /// For instance, suppose we use SHA256 to verify the downloaded MSI.
    /// This is SO much easier just to be able to
    /// type something like "C93A6E65B3AC6DFC810720E435163F5A192AA3EBD3B7FFE337F1DB9B1A2B9FC5",
    /// rather than using the PowerShell convert-byte thing over and over.
    /// 
    /// So, however... we want to allow for strings that are LONG, by adding in
    /// space separated BYTE values e.g. -- C9 3A 6E 65 B3 AC 6D FC 81 07 20 E4 35 16 3F 5A 19 2A A3 EB D3 B7 FF E3 37 F1 DB 9B 1A 2B 9F C5 --
    /// This makes them a bit easier to type.
    /// 
    /// These can then be stored in a manifest.
    /// The installation manager can then read them, compare the hashes, and determine
    /// whether a given download is really what it expects to have.
    /// </summary>
    public static class HashComparer
    {
        public static bool AreHashesEquivilent(string hashAString, string hashBString)
        {
            var hashA = GetBytes(hashAString);
            var hashB = GetBytes(hashBString);
            return AreHashesEquivelent(hashA, hashB);
        }

        public static bool AreHashesEquivelent(byte[] hashA, byte[] hashB)
        {
            // True only for the same length and the same bytes in order.
            return hashA.SequenceEqual(hashB);
        }

        /// <summary>
        /// Gets the CheckSumHash from a string. This will accommodate flatbase64 encoded strings,
        /// string that are lists of Bytes sep by a - char,
        /// and strings of bytes sep by a space char.
        /// </summary>
        /// <param name="hashText"></param>
        /// <returns>CheckSumHash</returns>
        public static byte[] GetBytes(string hashText)
        {
            // '-' is tested before ' ', so a string with both is parsed as dash-separated. Base64
            // text never contains either character, so it falls through to the last parser.
            if (IsBitConverterFormatted(hashText)) return GetBytesFromBitConverterFormattedString(hashText);

            return IsPrettyFormat(hashText) ? GetBytesFromPrettyString(hashText) : GetBytesFromBase64String(hashText);
        }

        private static byte[] GetBytesFromBase64String(string hashText)
        {
            return System.Convert.FromBase64String(hashText);
        }

        private static bool IsBitConverterFormatted(string hashText)
        {
            return hashText.Contains('-');
        }

        private static bool IsPrettyFormat(string hashText)
        {
            return hashText.Contains(' ');
        }

        private static byte[] GetBytesFromBitConverterFormattedString(string hashText)
        {
            var byteVals = hashText.Split('-');
            var hash = new byte[byteVals.Length];
            // Each piece is read as hex. "C9-3A-6E" gives { 0xC9, 0x3A, 0x6E }.
            for (var ii = 0; ii < byteVals.Length; ii++) hash[ii] = System.Convert.ToByte(byteVals[ii], 16);
            return hash;
        }

        private static byte[] GetBytesFromPrettyString(string hashText)
        {
            var r = new List<byte>();

            // Each space-separated group is cut into two-character hex pairs. "C93A6E65 B3AC"
            // gives C9 3A 6E 65 B3 AC. An odd trailing character is dropped by the integer
            // division, and empty groups from double spaces add nothing.
            foreach (var xx in hashText.Split(' '))
            for (var ii = 0; ii < xx.Length / 2; ii++)
            {
                var iVal = byte.Parse(xx.Substring(ii * 2, 2), NumberStyles.AllowHexSpecifier);
                r.Add(iVal);
            }

            return r.ToArray();
        }

        /// <summary>
        /// Fully compatible with BitConverter.ToString(byte[]), which uses - chars between the bytes.
        /// It is used to communicate with tech support to map to the manifest
        /// </summary>
        /// <param name="hash"></param>
        /// <returns></returns>
        public static string GetBitConverterFormattedString(byte[] hash)
        {
            // Uppercase pairs joined by '-', which GetBytes parses back to the same bytes.
            return BitConverter.ToString(hash);
        }

        /// <summary>
        /// Compatible with any places that allow SPACE separated hex strings.
        /// This is what is used in the manifest..
        /// </summary>
        /// <param name="hash"></param>
        /// <returns></returns>
        public static string GetPrettyString(byte[] hash)
        {
            var lines = new List<string>();
            // Groups of four bytes, eight hex digits each. A 32-byte SHA256 hash gives eight
            // groups joined by single spaces.
            var line = new StringBuilder(8);

            for (var ii = 0; ii < hash.Length; ii++)
            {
                line.Append(hash[ii].ToString("X2"));
                if (ii % 4 == 3)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                }
            }

            var ans = string.Join(" ", lines);
            return ans;
        }

        /// <summary>
        /// Fully compatible with [Convert]::ToBase64String($hash);
        /// </summary>
        /// <param name="hash"></param>
        /// <returns></returns>
        public static string GetBase64EncodedString(byte[] hash)
        {
            return System.Convert.ToBase64String(hash);
        }
    }
}
