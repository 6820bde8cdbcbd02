/*
 * Audit overloads that record the active user's name, as reported by
 * AuthenticationSessionProvider.Current, with each operation. They pass null details when none are
 * given and forward any contexts to Logging.Audit.
 */
using System.Security.Principal;
using Meltavex.Instrumentation;
using Meltavex.Security;

namespace Meltavex.Instrumentation.Extensions {
    public static class LoggingExtensions {
        public static void Audit(this Logging logging, string operation) {
            var user = AuthenticationSessionProvider.Current.GetActiveUsersName();
            logging.Audit(operation, null, user);
        }

        public static void Audit(this Logging logging, string operation, string details) {
            var user = AuthenticationSessionProvider.Current.GetActiveUsersName();
            logging.Audit(operation, details, user);
        }

        /// <summary>
        /// The user name is looked up at call time, so each audit entry names whoever is active
        /// when it is written.
        /// </summary>
        public static void Audit(this Logging logging, string operation, params Logging.Context[] contexts) {
            var user = AuthenticationSessionProvider.Current.GetActiveUsersName();
            logging.Audit(operation, null, user, contexts);
        }
    }
}
