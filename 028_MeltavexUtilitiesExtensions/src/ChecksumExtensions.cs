/*
 * Formats a byte array as uppercase hex text, and turns a string into its UTF-8 bytes.
 */
using System;
using System.IO.Compression;
using System.Text;

namespace Meltavex.Utilities.Extensions
{
    public static class ChecksumExtensions
    {
        /// <summary>
        /// Gives the same output as the unchecked hex encoder; a null array throws
        /// NullReferenceException when Length is read.
        /// </summary>
        public static string ToChecksumString(this byte[] hash)
        {            
            var sb = new StringBuilder();
            for (var i=0; i<hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString().ToUpper();
        }

        [Obsolete("The implementation of ToChecksum seems like a bug. Consider using FromMd5EncodedString.")]
        public static byte[] ToChecksum(this string hashString) => Encoding.UTF8.GetBytes(hashString);
    }
}
