using System;
using System.IO;

namespace Meltavex.Utilities.Extensions{
    public static class StreamExtensions{
        
        /// <summary>
        /// Returns null for a null stream. A seekable stream is read from its start, any other from where it stands.
        /// </summary>
        public static byte[] StreamToBytes(this Stream stream){
            byte[] myByteArray = null; 

            using(var ms = new MemoryStream()){
                //Ensure we are at the beginning so we read the entire stream
                if (stream != null) {
                    if (stream.CanSeek) {
                        stream.Position = 0;
                    }
                    stream.CopyTo(ms);
                    myByteArray = ms.ToArray();
                }
            }

            return myByteArray;
        }
        public static Stream ToMemoryStream(this byte[] data){
            MemoryStream stream = new MemoryStream();
            stream.Write(data, 0, data.Length);
            // Rewound so callers read the data from the start.
            stream.Position = 0;
            return stream;
        }
    }
}
