using System;

namespace Meltavex.Instrumentation
{
    /// <summary>
    /// The logging calls the RabbitMQ installation support makes; Logging implements it.
    /// </summary>
    public interface ILogging
    {
        void Notify(string msg);
        void Verbose(string msg);
        void Warning(string msg);
        void Error(string msg);
        void Error(string msg, Exception exception);
    }
}
