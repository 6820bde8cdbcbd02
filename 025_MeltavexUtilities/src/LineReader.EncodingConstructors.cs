using System;
using System.IO;
using System.Text;

namespace Meltavex.Utilities
{
    public sealed partial class LineReader
    {
        /// <summary>
        /// The stream factory is called once per enumeration and read with the given encoding.
        /// </summary>
        public LineReader(Func<Stream> streamSource, Encoding encoding)
            : this(() => new StreamReader(streamSource(), encoding))
        {
        }

        /// <summary>
        /// The file is opened once per enumeration and read with the given encoding.
        /// </summary>
        public LineReader(String filename, Encoding encoding)
            : this(() => new StreamReader(filename, encoding))
        {
        }
    }
}
