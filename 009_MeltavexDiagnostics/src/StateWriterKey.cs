/*
 * A key built from a host and a name. It rejects a blank name or a null host, its hash is the XOR
 * of both hashes, and two keys are equal exactly when those combined hashes match.
 */
using System;

namespace Meltavex.Diagnostics
{
    internal class StateWriterKey
    {
        public StateWriterKey(string name, IDiagnosticsHost host)
        {
            // An empty or whitespace-only name throws ArgumentNullException, not
            // ArgumentException.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            if(host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            _hashCode = host.GetHashCode() ^ name.GetHashCode();


        }

        readonly int _hashCode;
        public override int GetHashCode()
        {
            return _hashCode;
        }

        public override bool Equals(object obj)
        {
            var other = obj as StateWriterKey;
            if (other == null)
            {
                return false;
            }

            return other.GetHashCode() == GetHashCode();


        }

    }
}
