namespace Meltavex.Utilities.Extensions
{
    public static class Md5Extensions
    {
        /// <summary>
        /// 16 bytes encode to 32 hex characters. Any other length throws ArgumentException with the
        /// message below.
        /// </summary>
        public static string ToMd5EncodedString(this byte[] hash)
        {
            // MD5 hashes should always be 16 byte arrays...
            return BaseStringExtensions.ToEncodedString(hash, 16, "MD5 hashes should always be 16 bytes in length.");
        }

        public static byte[] FromMd5EncodedString(this string md5String)
        {
            // MD5 hash strings should always be 32 characters
            return BaseStringExtensions.FromEncodedString(md5String, 32, "An md5 formatted string should always be 32 characters long.");
        }
    }
}
