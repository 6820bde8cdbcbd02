/*
 * Exposes text as a lazily read sequence of lines, opening a fresh reader from the supplied
 * factory each time the sequence is enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Meltavex.Utilities
{
    public sealed partial class LineReader : IEnumerable<string>
    {
        private readonly Func<TextReader> dataSource;

        /// <summary>
        /// Both of these constructors pass UTF-8 as the encoding.
        /// </summary>
        public LineReader(Func<Stream> streamSource) : this(streamSource, Encoding.UTF8)
        {
        }

        public LineReader(String filename) : this(filename, Encoding.UTF8)
        {
        }

        public LineReader(Func<TextReader> dataSource)
        {
            this.dataSource = dataSource;
        }

        public IEnumerator<String> GetEnumerator()
        {
            // Each foreach calls dataSource again, and the reader is disposed when enumeration
            // ends or the enumerator is disposed early.
            using (TextReader reader = dataSource())
            {
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    yield return line;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
