/*
 * Declares a serializable exception that adds no state beyond a message and optional inner
 * exception, so callers can catch this failure by its type.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.DatabaseInstallation.Npgsql
{
    [Serializable]
    public class ExclusiveLockException : Exception
    {
        public ExclusiveLockException(string message)
            : base(message)
        {
        }

        public ExclusiveLockException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data by handing it all to the base Exception.
        /// </summary>
        public ExclusiveLockException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
