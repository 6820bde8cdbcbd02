/*
 * Builds the text for Logging.Verbose(msg, params object[]) by appending each argument, quoted,
 * after the message.
 */
using System.Text;

namespace Meltavex.Instrumentation
    {
    /// <summary>
    /// Makes messages and event details easier to build.
    /// </summary>
    public class MessageBuilder
        {
        public static string MsgAndArgList(string message, object[] args)
            {
            // Null args leave the message unchanged. Empty args give "msg  args (  )". Args {1,
            // null} give "msg  args (  '1' '<null>' )".
            StringBuilder s = new StringBuilder(message);
            if (args != null)
                {
                s.Append("  args (  ");
                foreach (object obj in args)
                    {
                    if (obj != null)
                        {
                        s.AppendFormat("'{0}' ", obj.ToString());
                        }
                    else
                        {
                        s.Append("'<null>' ");
                        }
                    }
                s.Append(")");
                }
            return s.ToString();
            }
        }
    }
