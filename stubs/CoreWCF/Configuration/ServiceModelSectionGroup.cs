// Stand-in for CoreWCF (not served on NuGet for net48): the configuration classes that
// 020_MeltavexRemotingServerWcf (wcf.config) and 018_MeltavexRemoteClientWcf (client_wcf.config) read,
// written from those callers. CoreWCF.machine.config beside this assembly declares them.
using System;
using System.Configuration;

namespace CoreWCF.Configuration
{
    /// <summary>
    /// The &lt;system.serviceModel&gt; section group; only &lt;bindings&gt; is read.
    /// </summary>
    public sealed class ServiceModelSectionGroup : ConfigurationSectionGroup
    {
        public BindingsSection Bindings
        {
            get { return (BindingsSection)Sections["bindings"]; }
        }

        /// <summary>
        /// The group of the given configuration, or null when the configuration declares none.
        /// </summary>
        public static ServiceModelSectionGroup GetSectionGroup(System.Configuration.Configuration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            return config.GetSectionGroup("system.serviceModel") as ServiceModelSectionGroup;
        }
    }

    /// <summary>
    /// &lt;bindings&gt;: only &lt;basicHttpBinding&gt; is read.
    /// </summary>
    public sealed class BindingsSection : ConfigurationSection
    {
        [ConfigurationProperty("basicHttpBinding")]
        public BasicHttpBindingCollectionElement BasicHttpBinding
        {
            get { return (BasicHttpBindingCollectionElement)base["basicHttpBinding"]; }
        }
    }

    /// <summary>
    /// &lt;basicHttpBinding&gt;: its &lt;binding&gt; elements.
    /// </summary>
    public sealed class BasicHttpBindingCollectionElement : ConfigurationElement
    {
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public BasicHttpBindingElementCollection Bindings
        {
            get { return (BasicHttpBindingElementCollection)base[""]; }
        }
    }

    [ConfigurationCollection(typeof(BasicHttpBindingElement), AddItemName = "binding")]
    public sealed class BasicHttpBindingElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new BasicHttpBindingElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((BasicHttpBindingElement)element).Name;
        }
    }

    /// <summary>
    /// One &lt;binding&gt; of &lt;basicHttpBinding&gt;; unset values have the BasicHttpBinding defaults.
    /// </summary>
    public class BasicHttpBindingElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsKey = true, DefaultValue = "")]
        public string Name
        {
            get { return (string)base["name"]; }
        }

        [ConfigurationProperty("maxReceivedMessageSize", DefaultValue = 65536L)]
        public long MaxReceivedMessageSize
        {
            get { return (long)base["maxReceivedMessageSize"]; }
        }

        [ConfigurationProperty("maxBufferSize", DefaultValue = 65536)]
        public int MaxBufferSize
        {
            get { return (int)base["maxBufferSize"]; }
        }

        [ConfigurationProperty("readerQuotas")]
        public XmlDictionaryReaderQuotasElement ReaderQuotas
        {
            get { return (XmlDictionaryReaderQuotasElement)base["readerQuotas"]; }
        }

        [ConfigurationProperty("openTimeout", DefaultValue = "00:01:00")]
        public TimeSpan OpenTimeout
        {
            get { return (TimeSpan)base["openTimeout"]; }
        }

        [ConfigurationProperty("closeTimeout", DefaultValue = "00:01:00")]
        public TimeSpan CloseTimeout
        {
            get { return (TimeSpan)base["closeTimeout"]; }
        }

        [ConfigurationProperty("sendTimeout", DefaultValue = "00:01:00")]
        public TimeSpan SendTimeout
        {
            get { return (TimeSpan)base["sendTimeout"]; }
        }

        [ConfigurationProperty("receiveTimeout", DefaultValue = "00:10:00")]
        public TimeSpan ReceiveTimeout
        {
            get { return (TimeSpan)base["receiveTimeout"]; }
        }
    }

    /// <summary>
    /// &lt;readerQuotas&gt; of a binding; unset values have the XmlDictionaryReaderQuotas defaults.
    /// </summary>
    public sealed class XmlDictionaryReaderQuotasElement : ConfigurationElement
    {
        [ConfigurationProperty("maxArrayLength", DefaultValue = 16384)]
        public int MaxArrayLength
        {
            get { return (int)base["maxArrayLength"]; }
        }

        [ConfigurationProperty("maxStringContentLength", DefaultValue = 8192)]
        public int MaxStringContentLength
        {
            get { return (int)base["maxStringContentLength"]; }
        }
    }
}
