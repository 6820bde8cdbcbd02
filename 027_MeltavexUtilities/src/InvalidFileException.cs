using System;
using System.Runtime.Serialization;

namespace Meltavex.Utilities
{
    /// <summary>
    /// Thrown when an invalid file is encountered.
    /// </summary>
    [Serializable]
    public class InvalidFileException : ApplicationException
    {
        ///<summary>
        /// Constructor.
        ///</summary>
        public InvalidFileException()
            : base("Invalid file.") { }

        ///<summary>
        /// Constructor.
        ///</summary>
        /// <param name="msg">
        /// Message to attach to exception.
        /// </param>
        /// <param name="inner">
        /// Inner exception.
        /// </param>
        public InvalidFileException(string msg, Exception inner)
            : base(msg, inner) { }

        ///<summary>
        /// Constructor.
        ///</summary>
        /// <param name="inner">
        /// Inner exception.
        /// </param>
        public InvalidFileException(Exception inner)
            : base("Invalid file.", inner) { }

        ///<summary>
        /// Constructor.
        ///</summary>
        ///<param name="info">Serialization info.</param>
        ///<param name="context">Serialization context.</param>
        public InvalidFileException(SerializationInfo info,
                                    StreamingContext context)
            : base(info, context) { }
    }
}
