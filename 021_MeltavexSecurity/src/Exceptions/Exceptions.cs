using System;
using System.Resources;
using System.Security;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Meltavex.Configuration;

namespace Meltavex.Security.Exceptions
{
	/// <summary>
	/// The exception that is thrown when incorrect user or password are given
	/// </summary>
	[Serializable]
	public class InvalidUserOrPasswordException : AuthenticationException
	{
		/// <summary>
		/// Shared by the parameterless constructor of this class and of its two subclasses, which
		/// chain to it implicitly, so a wrong password and an unknown user both report this same
		/// text. Callers can still tell the cases apart by exception type.
		/// </summary>
		private const string _msg = "Invalid username or password.";

		/// <summary>
		/// Initializes a new instance of the InvalidUserOrPasswordException class with a default message.
		/// </summary>
		public InvalidUserOrPasswordException() : base (_msg) 
		{
		}

		/// <summary>
		/// Initializes a new instance of the InvalidUserOrPasswordException class with a specified message.
		/// </summary>
		/// <param name="msg">The message that describes the error.</param>
		public InvalidUserOrPasswordException(string msg) : base(msg)
		{
		}

		/// <summary>
		/// Initializes a new instance of the InvalidUserOrPasswordException class with the exception that caused it.
		/// </summary>
		/// <param name="innerException">The exception that is the cause of this exception.</param>
		public InvalidUserOrPasswordException(Exception innerException) : base(innerException)
		{
		}

		/// <summary>
		/// Initializes a new instance of the InvalidUserOrPasswordException class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		public InvalidUserOrPasswordException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	/// <summary>
	/// The exception that is thrown when an incorrect password is given
	/// </summary>
	[Serializable]
	public class InvalidPasswordException : InvalidUserOrPasswordException
	{
		/// <summary>
		/// Initializes a new instance of the InvalidPasswordException class with a default message.
		/// </summary>
		public InvalidPasswordException() {}

		/// <summary>
		/// Initializes a new instance of the InvalidPasswordException class with a specified message.
		/// </summary>
		/// <param name="msg">The message that describes the error.</param>
		public InvalidPasswordException(string msg) : base(msg) {}

		/// <summary>
		/// Initializes a new instance of the InvalidPasswordException class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		public InvalidPasswordException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}

	/// <summary>
	/// The exception that is thrown when an invalid user is given
	/// </summary>
	[Serializable]
	public class InvalidUserException : InvalidUserOrPasswordException
	{
		/// <summary>
		/// Initializes a new instance of the InvalidUserException class with a default message.
		/// </summary>
		public InvalidUserException() {}

		/// <summary>
		/// Initializes a new instance of the InvalidUserException class with a specified message.
		/// </summary>
		/// <param name="msg">The message that describes the error.</param>
		public InvalidUserException(string msg) : base(msg) {}

		/// <summary>
		/// Initializes a new instance of the InvalidUserException class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		public InvalidUserException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}

	/// <summary>
	/// The exception that is thrown when a user is not authorized for a specific
	/// product.
	/// </summary>
	[Serializable]
    public class UserNotAuthorizedForProductException : AuthenticationException
	{
		/// <summary>
		/// Format placeholder {0} receives the user name passed to the constructor. For example,
		/// "jdoe" gives "'jdoe' is a valid user, but is not authorized for this product." A null
		/// user formats as an empty name and does not throw.
		/// </summary>
		private const string _msg = "'{0}' is a valid user, but is not authorized for this product.";

        /// <summary>
        /// Initializes a new instance of the UserNotAuthorizedForProductException class with a default message.
        /// </summary>
        public UserNotAuthorizedForProductException(string user) : base(String.Format(_msg, user))
        {
        }

		/// <summary>
		/// Initializes a new instance of the UserNotAuthorizedForProductException class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data</param>
		/// <param name="context">The contextual information about the source or destination.</param>
        public UserNotAuthorizedForProductException(SerializationInfo info, StreamingContext context) : base(info, context) 
		{
		}
	}

	/// <summary>
	/// The exception that is thrown when an incorrect credential type is given
	/// </summary>
	/// <remarks>
	/// The most common reason for this exception is when MeltavexUserCredentials
	/// are expected, but not provided on the server side.
	/// </remarks>
	[Serializable]
	public class InvalidCredentialTypeException : AuthenticationException
	{
		/// <summary>
		/// Default text used when no message is supplied. It does not say which credential type was
		/// expected.
		/// </summary>
		private const string _msg = "Invalid credential type.";

		/// <summary>
		/// Initializes a new instance of the InvalidCredentialTypeException class with a default message.
		/// </summary>
		public InvalidCredentialTypeException() : base (_msg) 
		{
		}

		/// <summary>
		/// Initializes a new instance of the InvalidCredentialTypeException class with a specified message.
		/// </summary>
		/// <param name="msg">The message that describes the error.</param>
		public InvalidCredentialTypeException(string msg) : base(msg)
		{
		}

		/// <summary>
		/// Initializes a new instance of the InvalidCredentialTypeException class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		public InvalidCredentialTypeException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

    /// <summary>
    /// The exception that is thrown when a user session has expired.
    /// </summary>
    [Serializable]
    public class UserCredentialsHaveExpiredException : SecurityException
    {
        /// <summary>
        /// Derives from SecurityException rather than AuthenticationException, so handlers that
        /// catch AuthenticationException will not catch an expired session.
        /// </summary>
        private const string _msg = "Your session has expired.";

        /// <summary>
        /// Initializes a new instance of the UserCredentialsHaveExpiredException class with a default message.
        /// </summary>
        public UserCredentialsHaveExpiredException()
            : base(_msg)
        {
        }

        /// <summary>
        /// Initializes a new instance of the UserCredentialsHaveExpiredException class with a specified message.
        /// </summary>
        /// <param name="msg">The message that describes the error.</param>
        public UserCredentialsHaveExpiredException(string msg)
            : base(msg)
        {
        }

        /// <summary>
        /// Initializes a new instance of the UserCredentialsHaveExpiredException class with serialized data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        public UserCredentialsHaveExpiredException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }


	/// <summary>
	/// The exception that is thrown when attempting to login and the number of users that are logged in already exceeds
	/// the license count on the server
	/// </summary>
	[Serializable]
	public class RoleLimitExceededException : AuthenticationException
	{
		/// <summary>
		/// Placeholder {0} is the role name. The parameterless constructor fills in "unspecified",
		/// so the message always names some role. For example, "Radiologist" gives "There are
		/// currently no 'Radiologist' licenses available on this server."
		/// </summary>
		private const string _msg = "There are currently no '{0}' licenses available on this server.";

		/// <summary>
		/// Initializes a new instance of the RoleLimitExceededException class with a default message.
		/// </summary>
		public RoleLimitExceededException() : base (String.Format(_msg, "unspecified")) {}

		/// <summary>
		/// Initializes a new instance of the RoleLimitExceededException class with a specified message.
		/// </summary>
		/// <param name="roleName">The name of the role.</param>
		public RoleLimitExceededException(string roleName) : base(String.Format(_msg, roleName)) {}

		/// <summary>
		/// Initializes a new instance of the RoleLimitExceededException class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		public RoleLimitExceededException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}


	/// <summary>
	/// The exception that is thrown when a feature has been exceeded
	/// </summary>
	[Serializable]
	public class UserFeatureLimitExceededException : ApplicationException
	{
		/// <summary>
		/// Derives from ApplicationException, outside the authentication hierarchy, so it needs its
		/// own catch. The message never names the feature, even when one is supplied.
		/// </summary>
		private const string _msg = "The feature limit has been exceeded on this server.";

        ///<summary>
        /// Initializes a new instance of the UserFeatureLimitExceededException class with a default message.
        ///</summary>
        public UserFeatureLimitExceededException()
            : base(_msg)
        {}

        ///<summary>
        /// Initializes a new instance of the UserFeatureLimitExceededException class with a default message,
        /// recording the name of the exceeded feature.
        ///</summary>
        ///<param name="featureName">The name of the feature whose limit was exceeded.</param>
        public UserFeatureLimitExceededException(string featureName)
            : base(_msg)
        {
            // The feature name is kept only in Data under the key "Feature", and a null name is
            // stored as a null entry. Readers must look it up there, because the message text
            // stays the same.
            Data["Feature"] = featureName;
        }

		/// <summary>
        /// Initializes a new instance of the UserFeatureLimitExceededException class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		public UserFeatureLimitExceededException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}


}
