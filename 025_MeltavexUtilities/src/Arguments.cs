/*
 * Turns command-line tokens of the form /name or /name=value, a NameValueCollection, or a decoded
 * query string into a dictionary whose keys compare case-insensitively by invariant culture, and
 * turns it back into text. The query-string constructor first parses the text into a
 * NameValueCollection with a private regex parser, then passes that collection to the
 * NameValueCollection constructor. The indexer hides the base one so that looking up an absent key
 * yields null instead of throwing.
 */
namespace Meltavex.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Text.RegularExpressions;

    public class Arguments : Dictionary<string, string>
    {
        // Variables
        #region Variables

        private Regex m_regex = new Regex(@"^/(?<name>\w+)(?:=(?<value>.+)*)?$", RegexOptions.Compiled);
        #endregion

        // Constructors
        #region Constructors

        public Arguments(string[] args)
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
            // Every token must match m_regex: a leading slash, a word name and an optional =value.
            // "/verbose" gives key "verbose" with an empty value, "/out=a.txt" gives "a.txt", and
            // "out" or "-x" throws.
            foreach (string arg in args)
            {
                var match = this.m_regex.Match(arg);
                if (!match.Success)
                {
                    throw new ArgumentException(string.Format("Invalid command-line argument: {0}", arg));
                }

                // Add throws ArgumentException on a repeated name, and names differing only in
                // case, such as "/X" and "/x", count as repeats under this comparer.
                this.Add(match.Groups["name"].Value, match.Groups["value"].Value);
            }
        }

        /// <summary>
        /// Copies entries; keys compare case-insensitively by invariant culture, as in the other
        /// constructors.
        /// </summary>
        public Arguments(Arguments otherArguments)
            : base(otherArguments, StringComparer.InvariantCultureIgnoreCase)
        {
        }

        /// <summary>
        /// The getter returns null for a missing key, and the setter adds the key or overwrites its
        /// value.
        /// </summary>
        public new string this[string key]
        {
            get
            {
                if (this.ContainsKey(key))
                {
                    return base[key];
                }

                return null;
            }

            set
            {
                base[key] = value;
            }
        }

        public Arguments(NameValueCollection args)
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
            // A NameValueCollection joins several values stored under one key with commas, so each
            // key arrives here as one string; a null key makes Add throw.
            foreach (string key in args.AllKeys)
            {
                this.Add(key, args[key]);
            }
        }

        /// <summary>
        /// Values are still unescaped by the parser below, and a null string throws when Replace is
        /// called on it.
        /// </summary>
        public Arguments(string decodedQueryString)
            : this(QueryStringToNameValueCollection(decodedQueryString))
        {
        }
        #endregion

        // Public Methods
        #region Public Methods

        // Overrides
        #region ToString
        public override string ToString()
        {
            // Keys appear in dictionary enumeration order, each followed by a space, so {a:"",
            // b:"1"} gives "Arguments: /a /b=1 ".
            string str = "Arguments: ";
            foreach (string key in this.Keys)
            {
                string value = this[key];
                if (value == null || value.Length == 0)
                {
                    str += string.Format("/{0} ", key);
                }
                else
                {
                    str += string.Format("/{0}={1} ", key, value);
                }
            }

            return str;
        }
        #endregion

        #region ToArray
        /// <summary>
        /// Produces tokens in the form the string[] constructor accepts, so new
        /// Arguments(x.ToArray()) rebuilds the entries whose values that regex can match.
        /// </summary>
        public string[] ToArray()
        {
            string[] args = new string[this.Count];
            int index = 0;
            foreach (string key in this.Keys)
            {
                string value = this[key];
                string arg = string.Empty;
                if (value == null || value.Length == 0)
                {
                    arg += string.Format("/{0}", key);
                }
                else
                {
                    arg += string.Format("/{0}={1}", key, value);
                }

                if (!string.IsNullOrEmpty(arg))
                {
                    args[index] = arg;
                }

                index++;
            }

            return args;
        }
        #endregion
        #endregion

        // Non-Public Methods
        #region Non-Public Methods

        private static NameValueCollection QueryStringToNameValueCollection(string queryString)
        {
            // Every "?" is removed and a trailing "&" is added because the pair pattern needs each
            // pair to end in "&"; "?a=1&b=x+y" becomes "a=1&b=x+y&".
            string qs = queryString.Replace("?", "") + "&";
            NameValueCollection queryItems = new NameValueCollection();

            Dictionary<string, string> queryDictionary = new Dictionary<string, string>();

            // Only name=value pairs with a non-empty value match, so "flag" or "flag=" is skipped
            // without error.
            Regex regEx = new Regex("(?<name>[^=&]+)=(?<value>[^&]+)&", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var myEnumerator = regEx.Matches(qs).GetEnumerator();
            while (myEnumerator.MoveNext() && myEnumerator.Current != null)
            {
                string key = ((Match)myEnumerator.Current).Result("${name}");
                // This duplicate check is case-sensitive, so "a=1&a=2" throws but "a=1&A=2" does
                // not.
                if (!queryDictionary.ContainsKey(key))
                {
                    queryDictionary.Add(key, ((Match)myEnumerator.Current).Result("${value}"));
                }
                else
                {
                    throw new ArgumentException(string.Format("The key {0} is a duplicate in the query string {1}", key, queryString));
                }
            }

            foreach (KeyValuePair<string, string> pair in queryDictionary)
            {
                // Decode the value
                string val = pair.Value.Replace("+", " ");
                // Pluses become spaces before unescaping, so an encoded "%2B" still ends as a
                // literal plus; "x+y%21" yields "x y!".
                val = Uri.UnescapeDataString(val);

                queryItems.Add(pair.Key, val);
            }

            return queryItems;
        }
        #endregion
    }
}
