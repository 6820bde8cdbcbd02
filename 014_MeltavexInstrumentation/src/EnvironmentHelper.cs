namespace Meltavex.Instrumentation
{
using System;

public class EnvironmentHelper
{
    static string _machineName;

    /// <summary> Gets a long network-visible version of the local machine name. Many applications truncate these names at 15 chars for historical reasons. This method fixes this. </summary>
    public static string LongMachineName
    {
        get
        {
            if (_machineName == null)
            {
                var name = Environment.MachineName;
                // A name exactly 15 characters long may be a truncated NetBIOS name, so the DNS
                // host name is used instead, in upper case.
                if (name.Length == 15)
                    name = System.Net.Dns.GetHostName().ToUpper();
                // The first result is cached for the life of the process.
                _machineName = name;
            }
            return _machineName;
        }
    }
}

}
