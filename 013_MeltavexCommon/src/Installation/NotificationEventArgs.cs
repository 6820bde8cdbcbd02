using System;

namespace Meltavex.Common.Installation
{
    /// <summary>
    /// Marked serializable so the arguments can cross the remoting boundary to listeners in another
    /// domain.
    /// </summary>
    [Serializable]
    public class NotificationEventArgs : EventArgs
    {
        /// <summary>There can be subset notification options and this is using because it can clash with the configuration
        /// setting names.</summary>
        public enum NotificationTypes
        {
            Verbose,
            Information,
            Warning
        }

        public readonly NotificationTypes NotificationType;
        public readonly string Message;
        public readonly Exception Exception;

        public NotificationEventArgs(NotificationTypes notificationType, string message)
        {
            NotificationType = notificationType;
            Message = message;
        }

        /// <summary>
        /// Exception stays null when the two-argument constructor is used.
        /// </summary>
        public NotificationEventArgs(NotificationTypes notificationType, string message, Exception exception) : this(notificationType, message)
        {
            Exception = exception;
        }
    }
}
