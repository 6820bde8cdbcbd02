/*
 * Exception whose message is always "Timeout waiting for lock".
 */
using System;

namespace Meltavex.Threading
{
    public class LockTimeoutException : ApplicationException
    {
        public LockTimeoutException() : base("Timeout waiting for lock")
        {

        }
    }
}
