using System;

namespace Meltavex.Common.Installation
{
    /// <summary>
    /// The content of an activation key: the signed &lt;InstallationLUT&gt; XML document that
    /// tells the setup which product to install for which site. The XML signature element in it is
    /// checked by SignedXmlReader and ignored when the document is deserialized.
    /// </summary>
    [Serializable]
    public class InstallationLUT
    {
        public string ActivationKey { get; set; }

        public string SiteCode { get; set; }

        public string ProductName { get; set; }

        public bool ConfigureDefaultPrinter { get; set; }
    }
}
