using System.Xml.Serialization;

namespace Meltavex.Common.Installation
{
    /// <summary>
    /// This is the copy info structure that we serialize files from.
    /// </summary>
    public struct CopyInfo
    {
        [XmlAttribute("name")]
        public string _fileName;

        [XmlAttribute("from")]
        public string _from;

        [XmlAttribute("to")]
        public string _to;

        [XmlAttribute("group")]
        public string _group;

        /// <summary>
        /// Copy a whole dir?
        /// </summary>
        [XmlAttribute("dir")]
        public bool _wholeDir;

        /// <summary>
        /// Override the hashcode to work correctly.
        /// </summary>
        /// <returns>Returns an appropriate hashcode.</returns>
        public override int GetHashCode()
        {
            // http://en.wikipedia.org/wiki/FNV_hash_function#FNV-1a_hash
            unchecked
            {
                // The constant exceeds int.MaxValue, so the cast compiles only inside unchecked
                // and wraps to a negative value.
                int hash = (int)2166136261;
                // A null field is skipped and leaves the hash unchanged, so equal instances always
                // hash alike.
                if (this._fileName != null)
                {
                    // string.GetHashCode can differ between processes, so never persist this hash.
                    hash = (hash * 16777619) ^ this._fileName.GetHashCode();
                }

                if (this._from != null)
                {
                    hash = (hash * 16777619) ^ this._from.GetHashCode();
                }

                if (this._to != null)
                {
                    hash = (hash * 16777619) ^ this._to.GetHashCode();
                }

                if (this._group != null)
                {
                    hash = (hash * 16777619) ^ this._group.GetHashCode();
                }

                hash = (hash * 16777619) ^ this._wholeDir.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// Override the equals function to work properly.
        /// </summary>
        /// <param name="obj">An object to compare this one to for identity.</param>
        /// <returns>True on equality.</returns>
        public override bool Equals(object obj)
        {
            if (obj is CopyInfo cpy)
            {
                // String == is ordinal and case-sensitive, so paths differing only in letter case
                // are distinct steps.
                return cpy._fileName == this._fileName && cpy._from == this._from && cpy._group == this._group && cpy._to == this._to && cpy._wholeDir == this._wholeDir;
            }

            return false;
        }

        /// <summary>
        /// Each comparison boxes right through Equals(object).
        /// </summary>
        public static bool operator ==(CopyInfo left, CopyInfo right)
            => left.Equals(right);

        public static bool operator !=(CopyInfo left, CopyInfo right)
            => !(left == right);
    }
}
