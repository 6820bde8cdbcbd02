/*
 * Defines an application exception for invalid files that uses the message "Invalid file." when
 * the caller gives none, and keeps the serialization constructor needed to rebuild it from
 * serialized data.
 */
namespace Meltavex.Utilities
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class InvalidFileException : ApplicationException
    {
	    public InvalidFileException()
            : base("Invalid file.")
	    {
	    }

        public InvalidFileException(string msg, Exception inner)
            : base(msg, inner)
        {
        }

        public InvalidFileException(Exception inner)
            : base("Invalid file.", inner)
        {
        }

        public InvalidFileException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
