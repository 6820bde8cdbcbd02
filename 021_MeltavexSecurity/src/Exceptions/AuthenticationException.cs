/*
 * Defines the authentication failure exceptions: a base type whose message always starts with a
 * fixed prefix, and two subclasses for an expired password and a locked account that get that
 * prefix by passing their own text to the base message constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security.Exceptions
{
    /// <summary>
    /// Base class for authentication exceptions.
    /// </summary>
    [Serializable]
    public class AuthenticationException : ApplicationException
    {
        const string _msg = "Authentication failed.";

        public AuthenticationException()
            : base(_msg)
        {
        }

        public AuthenticationException(Exception innerException)
            : base(_msg, innerException)
        {
            
        }

        /// <summary>
        /// Puts the prefix, a CRLF and the caller's text together. For example, the locked-account
        /// subclass ends up with "Authentication failed." on one line and its own sentence on the
        /// next.
        /// </summary>
        public AuthenticationException(String message)
            : base(String.Format("{0}\r\n{1}", _msg, message))
        {
        }

        /// <summary>
        /// Lets a serializer rebuild the exception, which the Serializable types need when thrown
        /// across a boundary.
        /// </summary>
        public AuthenticationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }
    }

    /// <summary>
    /// Exception thrown when the password for an account has expired.
    /// </summary>
    [Serializable]
    public class PasswordHasExpiredException : AuthenticationException
    {
        const string _msg = "The password for this account has expired.";

        public PasswordHasExpiredException()
            : base(_msg)
        {
        }

        public PasswordHasExpiredException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }

    }

    /// <summary>
    /// An exception indicating a user account is locked
    /// </summary>
    [Serializable]
    public class UserAccountIsLockedException : AuthenticationException
    {
        const string _msg = "This account has been locked. Please contact your administrator.";

        public UserAccountIsLockedException()
            : base(_msg)
        {
        }

        public UserAccountIsLockedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }

    }
}
