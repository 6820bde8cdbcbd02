// Stand-in for System.DirectoryServices.Protocols' DirectoryRequest, SearchRequest, SearchScope, DirectoryResponse,
// SearchResponse, SearchResultEntryCollection, SearchResultEntry, SearchResultAttributeCollection and DirectoryAttribute
// (.NET Framework; missing from Mono 6.8's working API). Only the members that 021/022 call; the stand-in LdapConnection fills
// the responses from Novell.Directory.Ldap entries. Attribute names are matched ignoring case, values are kept as bytes and
// read as UTF-8 strings or as byte arrays, as in the framework.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using N = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public abstract class DirectoryRequest
    {
    }

    public abstract class DirectoryResponse
    {
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest()
        {
        }

        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            if (attributeList != null)
                Attributes.AddRange(attributeList);
        }

        public string DistinguishedName { get; set; }

        /// <summary>
        /// The LDAP filter string; "(objectClass=*)" when null.
        /// </summary>
        public object Filter { get; set; }

        public SearchScope Scope { get; set; } = SearchScope.Subtree;

        public StringCollection Attributes { get; } = new StringCollection();
    }

    public class SearchResponse : DirectoryResponse
    {
        internal SearchResponse(SearchResultEntryCollection entries)
        {
            Entries = entries;
        }

        public SearchResultEntryCollection Entries { get; }
    }

    public class SearchResultEntryCollection : ReadOnlyCollectionBase
    {
        internal SearchResultEntryCollection()
        {
        }

        internal void Add(SearchResultEntry entry) => InnerList.Add(entry);
    }

    public class SearchResultEntry
    {
        internal SearchResultEntry(N.LdapEntry entry)
        {
            DistinguishedName = entry.DN;
            foreach (N.LdapAttribute attribute in entry.getAttributeSet())
                Attributes.Add(attribute.Name, new DirectoryAttribute(attribute));
        }

        public string DistinguishedName { get; }

        public SearchResultAttributeCollection Attributes { get; } = new SearchResultAttributeCollection();
    }

    public class SearchResultAttributeCollection
    {
        private readonly Dictionary<string, DirectoryAttribute> _attributes = new Dictionary<string, DirectoryAttribute>(StringComparer.OrdinalIgnoreCase);

        internal SearchResultAttributeCollection()
        {
        }

        internal void Add(string name, DirectoryAttribute attribute) => _attributes[name] = attribute;

        public bool Contains(string attributeName) => attributeName != null && _attributes.ContainsKey(attributeName);

        public DirectoryAttribute this[string attributeName] => _attributes.TryGetValue(attributeName, out var attribute) ? attribute : null;
    }

    public class DirectoryAttribute
    {
        private readonly List<byte[]> _values = new List<byte[]>();

        internal DirectoryAttribute(N.LdapAttribute attribute)
        {
            Name = attribute.Name;
            foreach (var value in attribute.ByteValueArray)
            {
                var bytes = new byte[value.Length];
                Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
                _values.Add(bytes);
            }
        }

        public string Name { get; }

        /// <summary>
        /// The values as a string[] (UTF-8) or a byte[][].
        /// </summary>
        public object[] GetValues(Type valuesType)
        {
            if (valuesType == typeof(byte[]))
                return _values.ToArray();
            if (valuesType == typeof(string))
                return _values.ConvertAll(v => new UTF8Encoding(false, true).GetString(v)).ToArray();
            throw new ArgumentException("The values can be read as string or byte[] only.", nameof(valuesType));
        }
    }
}
