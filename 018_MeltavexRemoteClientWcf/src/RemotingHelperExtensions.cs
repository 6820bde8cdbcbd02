/*
 * Switches the remoting helper to WCF by installing a WcfClient and a WcfProxyClient as the
 * current instances and setting Timeout.
 */
using System;

namespace Meltavex.Remote.Client.Wcf
{
    public static class RemotingHelperExtensions
    {
        public static Double Timeout { get; set; }

        public static void UseWcf(this IRemotingHelper configuration, bool useSSL = false, bool allowHttpFallback = true, bool disableCertificateValidation = false)
        {
            RemotingHelper.Current = new WcfClient(useSSL, allowHttpFallback, disableCertificateValidation);
            RemotingHelper.CurrentRemotingProxy = new WcfProxyClient();
            // One hour in milliseconds, which is 3,600,000.
            RemotingHelperExtensions.Timeout = TimeSpan.FromHours(1).TotalMilliseconds;
        }
    }
}
