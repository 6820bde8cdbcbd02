/*
 * Keeps a list of self tests. Tests hands out an array copy, so callers iterate a snapshot that
 * later Add or Remove calls do not change.
 */
using Meltavex.Diagnostics.Interfaces;
using System.Collections.Generic;

namespace Meltavex.Diagnostics
{
    internal class SelfTestCollection : ISelfTestCollection
    {
        private readonly List<ISelfTest> _tests = new List<ISelfTest>();

        public void Add(ISelfTest test)
        {
            _tests.Add(test);
        }

        public void Remove(ISelfTest test)
        {
            _tests.Remove(test);
        }

        IEnumerable<ISelfTest> ISelfTestCollection.Tests { get { return _tests.ToArray(); } }
    }
}
