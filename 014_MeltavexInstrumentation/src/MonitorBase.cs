/*
 * Gives monitors a started flag and two events, one for messages and one for caught exceptions.
 * Derived classes call Start and Stop through base and raise the events with OnNotify and
 * OnException.
 */
using System;

namespace Meltavex.Instrumentation
{
   public abstract class MonitorBase
   {
      public abstract string FriendlyName
      {
         get;
      }

      private bool _hasStarted;
      public MonitorBase()
      { 
      }

      public event EventHandler<MonitorEventArgs> UnhandledException;
      public event EventHandler<MonitorEventArgs> Notify;

      public class MonitorEventArgs : EventArgs
      {
         public MonitorEventArgs()
         {
         }

         public MonitorEventArgs(string message)
         {
            Message = message;
         }

         public MonitorEventArgs(Exception exception)
         {
            Exception = exception;
         }

         public MonitorEventArgs(Exception exception, string message)
            : this(exception)
         {
            Message = message;
         }

         public Exception Exception;
         public string Message;
      }

      /// <summary>
      /// Repeated Start calls are ignored. The flag only records state, so overrides must guard
      /// their own resources; the interval monitor checks its timer itself.
      /// </summary>
      public virtual void Start()
      {
          if (_hasStarted)
              return;
          _hasStarted = true;
      }

      public virtual void Stop()
      {
          if (!_hasStarted)
              return;
          _hasStarted = false;
      }

      /// <summary>
      /// With no subscribers, the message is dropped silently.
      /// </summary>
      protected void OnNotify(string message)
      {
         if (Notify != null)
         {
            Notify(this, new MonitorEventArgs(message));
         }
      }

      /// <summary>
      /// The exception and message travel together in one MonitorEventArgs; with no subscribers,
      /// both are dropped.
      /// </summary>
      protected void OnException(string message,Exception ex)
      {
         if (UnhandledException != null)
         {
             UnhandledException(this, new MonitorEventArgs(ex, message));
         }
      }
   }
}
