/*
 * Loads a plug-in assembly once, finds the types that implement the installation plug-in
 * interfaces by name, then creates and runs each of them to install or uninstall a product.
 * Setting PlugInAssembly must come before Install or UnInstall, which otherwise throw. Types
 * implementing the second interface run first, with their notifications passed on through this
 * object's Notify event. Types implementing only the first interface run after them. Deriving from
 * MarshalByRefObject lets the manager be called across application domain boundaries by reference.
 */
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System;
using System.Runtime.Remoting;
using Meltavex.Common.Configuration;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Meltavex.Common.Installation
{
    public class PlugInManager : MarshalByRefObject
    {
#region PlugIn Assembly
        private string _plugInAssembly = null;
        public string PlugInAssembly
        {
            get { return _plugInAssembly; }
            set
            {
                // The assembly can be set only once; later assignments throw even with the same
                // path.
                if (_plugInAssembly != null)
                    throw new NotSupportedException("The PlugIn Assembly has already been set.");
                if (String.IsNullOrEmpty(value))
                    throw new NotSupportedException("The PlugIn Assembly cannot be null or an empty string.");
                FileInfo assemblyFile = new FileInfo(value);
                if (assemblyFile.Exists == false)
                    throw new FileNotFoundException("The specified assembly could not be found.", assemblyFile.FullName);

                // The path is stored before scanning, so if the scan below throws, the property
                // stays set and cannot be assigned again.
                _plugInAssembly = value;

                _plugInTypes.Clear();
                _plugInTypesV2.Clear();

                Assembly assembly = Assembly.LoadFrom(_plugInAssembly);
                Type[] types = assembly.GetTypes();
                foreach (Type type in types)
                {
                    // Interfaces are matched by full name, ignoring case; a type implementing both
                    // goes only into the second-version list.
                    Type iPlugInType = type.GetInterface(_iPlugInName, true);
                    Type iPlugInTypeV2 = type.GetInterface(_iPlugInV2Name, true);
                    if (iPlugInTypeV2 != null)
                    {
                        _plugInTypesV2.Add(type);
                    }
                    else if (iPlugInType != null)
                    {
                        _plugInTypes.Add(type);
                    }
                }

                // If we didn't find any plug-ins in the specified assembly,
                // say so and throw an exception
                if (_plugInTypes.Count == 0 && _plugInTypesV2.Count == 0)
                {
                    // With no plug-ins found, the file version and every type's interfaces are
                    // logged at verbose level before throwing, to show why nothing matched.
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(assemblyFile.FullName);
                    _Notify(NotificationEventArgs.NotificationTypes.Warning, String.Format("The PlugIn Assembly {0} ({1}) did not contain any plug-ins Logging debugging information.", assemblyFile.FullName, versionInfo.ToString()));
                    _Notify(NotificationEventArgs.NotificationTypes.Verbose, String.Format("{0} types found in assembly.", types.Length));
                    foreach (Type type in types)
                    {
                        Type[] interfaces = type.GetInterfaces();
                        List<string> implements = new List<string>();
                        for (int i = 0; i < interfaces.Length; i++)
                        {
                            implements.Add(interfaces[i].Name);
                        }
                        // Placeholder {2} is the interface count and {1} the joined names, for
                        // example "The type A.B implements the interfaces (2) IX, IY".
                        _Notify(NotificationEventArgs.NotificationTypes.Verbose, String.Format("The type {0} implements the interfaces ({2}) {1}", type.FullName, String.Join(", ", implements.ToArray()), interfaces.Length));
                    }
                    throw new NotSupportedException(String.Format("The PlugIn Assembly {0} did not contain any plug ins.", value));
                }
                else
                {
                    // Only reached when at least one plug-in type was found.
                    Settings.RepresentativeAssembly = assembly;
                }
            }
        }
        #endregion

#region Notification message
        public event EventHandler<NotificationEventArgs> Notify;
#endregion

        #region Strings to type cache
        private List<Type> _plugInTypes = new List<Type>();
        private List<Type> _plugInTypesV2 = new List<Type>();
        private string _iPlugInName = "Meltavex.Common.Installation.IInstallationPlugIn";
        private string _iPlugInV2Name = "Meltavex.Common.Installation.IInstallationPlugIn2";
        #endregion

        public void Install(string productName, string productVersion, string packageName)
        {
            _InstallOrUninstall(true, productName, productVersion, packageName);
        }

        public void UnInstall(string productName, string productVersion, string packageName)
        {
            _InstallOrUninstall(false, productName, productVersion, packageName);
        }

        /// <summary>
        /// Plug-ins run one after another in the order GetTypes returned them; an exception from
        /// any plug-in stops the loop and reaches the caller, so later plug-ins do not run.
        /// </summary>
        private void _InstallOrUninstall(bool installOrUninstall, string productName, string productVersion, string packageName)
        {
            if (_plugInAssembly == null)
            {
                throw new NotSupportedException("The PlugIn Assembly name must be specified.");
            }

            // Load each plug-in and run the installer in succession
            foreach (Type type in _plugInTypesV2)
            {
                IInstallationPlugIn2 plugIn = null;
                // A fresh instance is created for each run, so each plug-in type needs a public
                // parameterless constructor.
                plugIn = (IInstallationPlugIn2)(Activator.CreateInstance(type));
                plugIn.Notify += new EventHandler<NotificationEventArgs>(plugIn_Notify);
                // The leading "I" or "Uni" completes "nstalling", and the arguments are placed as
                // product - package (version), for example "Installing plug-in P for Prod - pkg
                // (1.0)".
                _Notify(NotificationEventArgs.NotificationTypes.Verbose, String.Format("{0}nstalling plug-in {1} for {2} - {4} ({3})", installOrUninstall ? "I" : "Uni", type.Name, productName, productVersion, packageName));
                try
                {
                    if (installOrUninstall)
                    {
                        plugIn.Install(productName, productVersion, packageName);
                    }
                    else
                    {
                        plugIn.UnInstall(productName, productVersion, packageName);
                    }
                }
                finally
                {
                    // Removing in finally stops this manager from staying subscribed when the
                    // plug-in throws; a new delegate with the same target and method removes the
                    // handler that was added.
                    plugIn.Notify -= new EventHandler<NotificationEventArgs>(plugIn_Notify);
                }
            }
            foreach (Type type in _plugInTypes)
            {
                IInstallationPlugIn plugIn = null;
                plugIn = (IInstallationPlugIn)(Activator.CreateInstance(type));
                _Notify(NotificationEventArgs.NotificationTypes.Verbose, String.Format("{0}nstalling plug-in {1} for {2} - {4} ({3})", installOrUninstall ? "I" : "Uni", type.Name, productName, productVersion, packageName));
                if (installOrUninstall)
                {
                    plugIn.Install(productName, productVersion, packageName);
                }
                else
                {
                    plugIn.UnInstall(productName, productVersion, packageName);
                }
            }
        }

        /// <summary>
        /// Passes the plug-in through as sender, so listeners can tell plug-in messages from the
        /// manager's own.
        /// </summary>
        private void plugIn_Notify(object sender, NotificationEventArgs e)
        {
            _Notify(sender, e);
        }

        private void _Notify(object sender, NotificationEventArgs e)
        {
            // Nothing is raised when there are no subscribers.
            if (Notify != null)
            {
                Notify(sender, e);
            }
        }

        /// <summary>
        /// Messages from the manager itself use this instance as sender.
        /// </summary>
        private void _Notify(NotificationEventArgs.NotificationTypes type, string message)
        {
            _Notify(this, new NotificationEventArgs(type, message, null));
        }

        private void _Notify(NotificationEventArgs.NotificationTypes type, string message, Exception ex)
        {
            _Notify(this, new NotificationEventArgs(type, message, ex));
        }
    }
}
