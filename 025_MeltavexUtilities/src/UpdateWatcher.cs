/*
 * Watches the entry assembly's file, or this assembly's when there is no entry assembly, for a new
 * last-write time. The check runs on a background thread that the static constructor starts the
 * first time the class is used. The poll runs every two minutes, and after a change it runs every
 * fifteen minutes. The baseline time captured at startup is never replaced, so once the file
 * differs, every later poll raises UpdateFound again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;


namespace Meltavex.Utilities {

    public static class UpdateWatcher {
        private static readonly Thread m_Watcher;
        private static DateTime m_LastWriteTime;
        private static readonly string m_Location;

        public static event EventHandler<UpdatedVersionEventArgs> UpdateFound;

        static UpdateWatcher() {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null) {
                assembly = Assembly.GetExecutingAssembly();
            }
            m_Location = assembly.Location;
            m_LastWriteTime = new FileInfo(m_Location).LastWriteTime;

            m_Watcher = new Thread(WatcherThread);
            m_Watcher.Name = "Update Watcher";
            // As a background thread, it does not keep the process alive at shutdown.
            m_Watcher.IsBackground = true;
            m_Watcher.Start();
        }

        private static void WatcherThread() {
            TimeSpan sleep = TimeSpan.FromMinutes(2);
            while (true) {
                Thread.Sleep(sleep);

                try {
                    DateTime current = new FileInfo(m_Location).LastWriteTime;

                    if (m_LastWriteTime != current) {
                        UpdatedVersionEventArgs args = new UpdatedVersionEventArgs();

                        if (UpdateFound != null) {
                            // The sender is null because the class is static.
                            UpdateFound(null, args);
                        }

                        //We found a new version. Lets check less often to be efficient with CPU usage
                        sleep = TimeSpan.FromMinutes(15);
                    }
                } catch (FileNotFoundException) {
                    //Ignore errors associated with the file not being found at the current time
                } catch (Exception e) {
                    // Other errors are only traced, and the loop keeps polling at the current
                    // interval.
                    Trace.Write("We are currently unable to determine if there has been an update. The exception thrown is " + e.Message);
                }
            }
        }
    }
}
