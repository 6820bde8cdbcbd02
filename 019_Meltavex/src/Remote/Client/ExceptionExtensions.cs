/*
 * Classifies an exception as a server-connection failure by its HResult alone, whatever its type
 * or message.
 */
using System;

namespace Meltavex.Remote.Client
{
    public static class ExceptionExtensions
    {
        public static bool IsServerConnectionException(this Exception ex)
        {
            // HResult 0x80131501 (COR_E_SYSTEM), we're not connected
            return ex.HResult == unchecked((int) 0x80131501);
        }
    }
}
