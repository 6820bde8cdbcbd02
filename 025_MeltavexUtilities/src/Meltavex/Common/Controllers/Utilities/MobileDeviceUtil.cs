using System;

namespace Meltavex.Common.Controllers.Utilities
{
    public class MobileDeviceUtil
    {
        /// <summary>
        /// True  - Android mobile device
        /// False - Not (desktop browser or other)
        /// </summary>
        public static bool IsAndroidMobile(string userAgent)
        {
            if ( string.IsNullOrWhiteSpace(userAgent) ) { return false; }

            // Case-insensitive substring match: any agent containing "Android" anywhere, tablets
            // included, returns true.
            return userAgent.IndexOf("Android", StringComparison.OrdinalIgnoreCase) > -1;
        }

        /// <summary>
        /// True  - Apple iOS phone or tablet
        /// False - Not (desktop browser or other)
        /// </summary>
        public static bool IsIosDevice(string userAgent)
        {
            if ( string.IsNullOrWhiteSpace(userAgent) ) { return false; }

            // Any one of the three fragments is enough; "like mac os" also matches agents that
            // name neither ipad nor iphone.
            return userAgent.IndexOf("ipad", StringComparison.OrdinalIgnoreCase) > -1 ||
                   userAgent.IndexOf("iphone", StringComparison.OrdinalIgnoreCase) > -1 ||
                   userAgent.IndexOf("like mac os", StringComparison.OrdinalIgnoreCase) > -1;

        }
    }
}
