/*
 * Keeps a list of monitors, found by reflection in '*.monitor.dll' files beside the entry assembly
 * or handed in by callers, and starts and stops them. Adding a monitor subscribes its Notify and
 * UnhandledException events to handlers that write to the default log; removing it unsubscribes
 * them. Start and Stop isolate failures: a monitor that throws is logged, and in Start it is also
 * dropped, while the others still run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Meltavex.Instrumentation
{
   public class MonitorManager
   {
       List<MonitorBase> _monitors = new List<MonitorBase>();

       /// <summary>
       /// Folder of the entry assembly, or of this library when the process has no managed entry
       /// assembly; AddDefaults searches only this folder, not subfolders.
       /// </summary>
       private static string MonitorsDirectory
       {
           get {
               Assembly assembly = Assembly.GetEntryAssembly();
               if (assembly == null)
                   assembly = Assembly.GetExecutingAssembly();

               return Path.GetDirectoryName(assembly.Location);
           }
       }

      public void Start()
      {
         // Iterate over a copy, as monitors that fail to start are removed from the underlying collection.
         foreach (MonitorBase monitor in new List<MonitorBase>(_monitors))
         {
             // start the monitor. but do not abort other monitors if this one fails
            try
            {
                Logging.Default.Verbose(String.Format("{0} starting.",monitor.FriendlyName));
                monitor.Start();
                Logging.Default.Notify(String.Format("{0} started.", monitor.FriendlyName));
            }
            catch (Exception ex)
            {
                Logging.Default.Error(String.Format("Unable to start the monitor '{0}'.",monitor==null?"undefined":monitor.ToString()),ex);

                // Remove is called with shouldStop false, so Stop runs only once here, directly on
                // the monitor and without logging; any error it raises is discarded.
                try
                {
                    // This monitor cannot be started, so remove it silently.
                    Remove(monitor,false);

                    // Ensure that it is stopped. 
                    monitor.Stop();

                }
                catch (Exception) // swallow any exceptions that may come from trying to stop a monitor which cannot start.
                {
                }
            }
         }
      }

      public void Stop()
      {
         // This loop does not change the list, because Stop(monitor) only calls the monitor and
         // logs, so enumerating it directly does not fail.
         foreach (MonitorBase monitor in _monitors)
         {
             Stop(monitor);
         }
      }

      /// <summary>
      /// Catches and logs any exception from a monitor's Stop, so one failing monitor does not keep
      /// the rest from being stopped; only a null argument throws.
      /// </summary>
      void Stop(MonitorBase monitor)
      {
          if (monitor == null)
              throw new ArgumentNullException("monitor");

          try
          {
              Logging.Default.Verbose(String.Format("{0} stopping.", monitor.FriendlyName));
              monitor.Stop();
              Logging.Default.Notify(String.Format("{0} stopped.", monitor.FriendlyName));
          }
          catch (Exception ex)
          {
              Logging.Default.Error(String.Format("Unable to stop the monitor '{0}'.", monitor.ToString()), ex);
          }
      }
      
      void OnMonitorNotify(object sender, MonitorBase.MonitorEventArgs args)
      {
          Logging.Default.Verbose(args.Message);
      }

      void OnMonitorUnhandledError(object sender, MonitorBase.MonitorEventArgs args)
      {
          Logging.Default.Error(args.Message, args.Exception);
      }

      /// <summary>
      /// Only concrete types derived from MonitorBase, directly or indirectly, qualify, since
      /// abstract ones cannot be instantiated.
      /// </summary>
      bool IsMonitor(Type type)
      {
         if (type.IsSubclassOf(typeof(MonitorBase)) &&
             !type.IsAbstract)
            return true;
         return false;
      }

      /// <summary>
      /// Load all known monitors matching the naming covention '*.monitor.dll'
      /// </summary>
      public void AddDefaults()
      {
         string[] filenames =
            Directory.GetFiles(MonitorsDirectory, "*.monitor.dll", SearchOption.TopDirectoryOnly);

         foreach (string filename in filenames)
         {
            // Errors from loading a file or reading its types are not caught in this loop and end
            // AddDefaults for all later files.
            foreach (Type type in Assembly.LoadFrom(filename).GetTypes())
            {
               if (type.IsClass && IsMonitor(type))
               {
                  try
                  {
                     // Needs a public parameterless constructor; a missing one or a constructor
                     // that throws is logged, and the scan continues with the next type.
                     MonitorBase monitor = Activator.CreateInstance(type) as MonitorBase;
                     if (monitor == null)
                     {
                         Logging.Default.Warning(String.Format("Unable to instantiate a monitor {1} from the file '{0}'.", filename,type.Name));
                     }
                     else
                     {
                        Add(monitor);
                     }
                  }
                  catch (Exception exe)
                  {
                     Logging.Default.Error(
                         String.Format("Unable to instantiate a monitor {1} from the file '{0}'.", filename,type.Name)
                         , exe);
                  }
               }
            }
         }
      }

      /// <summary>
      /// There is no duplicate check: adding the same monitor twice lists it twice and subscribes
      /// its handlers twice, so each event is logged twice and Start starts it twice.
      /// </summary>
      public void Add(MonitorBase monitor)
      {
         if (monitor == null)
            throw new ArgumentNullException("monitor");

          try
          {
              _monitors.Add(monitor);
              monitor.Notify += new EventHandler<MonitorBase.MonitorEventArgs>(OnMonitorNotify);
              monitor.UnhandledException += new EventHandler<MonitorBase.MonitorEventArgs>(OnMonitorUnhandledError);
          }
          catch (Exception ex)
          {
              Logging.Default.Error(String.Format("Unable to add the specified monitor."),ex);
          }
      }

      /// <summary>
      /// A null element makes Add throw, which the outer catch logs, so elements after it are not
      /// added while earlier ones stay added.
      /// </summary>
      public void Add(IEnumerable<MonitorBase> monitors)
      {
          if (monitors == null)
              throw new ArgumentNullException("monitors");

          try
          {
              foreach (MonitorBase monitor in monitors)
              {
                  Add(monitor);
              }
          }
          catch (Exception ex)
          {
              Logging.Default.Error(String.Format("Unable to add the specified monitors."), ex);
          }
      }


      /// <summary>
      /// Removes only the first occurrence and one handler subscription; a monitor not in the list
      /// is still unsubscribed, which does nothing, and is stopped when shouldStop is true.
      /// </summary>
      public void Remove(MonitorBase monitor,bool shouldStop)
      {
          if (monitor == null)
              throw new ArgumentNullException("monitor");

          try
          {
              _monitors.Remove(monitor);
              monitor.Notify -= OnMonitorNotify;
              monitor.UnhandledException -= OnMonitorUnhandledError;

              // We only need to call stop if the monitor was previously started.
              // In the case of a monitor that has failing to start, we should not
              // call 'Stop'
              if (shouldStop)
                  Stop(monitor);
          }
          catch (Exception ex)
          {
              Logging.Default.Error(String.Format("Unable to remove the specified monitor."), ex);
          }
      }

      public void Remove(IEnumerable<MonitorBase> monitors,bool shouldStop)
      {
          if (monitors == null)
              throw new ArgumentNullException("monitors");

          try
          {
              // Work with a temporary iteration collection, as the underlying collection will change as we remove monitors.
              List<MonitorBase> monitorCollection = new List<MonitorBase>();
              // Copying first matters because RemoveAll passes _monitors itself, and enumerating a
              // List while removing from it would throw InvalidOperationException.
              foreach (MonitorBase monitor in monitors)
                  monitorCollection.Add(monitor);

              foreach (MonitorBase monitor in monitorCollection)
              {
                  Remove(monitor, shouldStop);
              }
          }
          catch (Exception ex)
          {
              Logging.Default.Error(String.Format("Unable to remove the specified monitors."), ex);
          }
      }

      /// <summary>
      /// Also detaches each monitor's handlers; with shouldStop, each one is stopped after leaving
      /// the list.
      /// </summary>
      public void RemoveAll(bool shouldStop)
      {
          Remove(_monitors, shouldStop);
      }
   }
}
