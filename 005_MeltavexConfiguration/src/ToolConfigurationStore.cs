/*
 * Reads, saves and removes tool configuration rows for a product through ConfigurationContext,
 * converting between database rows and the shared ToolConfiguration type. The static methods do
 * the work and the explicit interface members forward to them. Deriving from MarshalByRefObject
 * lets an instance be used across a remoting boundary, and ConnectToRemoteStore obtains such an
 * instance. Each call opens its own context and disposes it before returning.
 */
using Meltavex.Common.Configuration;
using Meltavex.Configuration.Data;
using Meltavex.Instrumentation;
using Meltavex.Remote.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Meltavex.Configuration
{
    using CommonToolConfiguration = Meltavex.Common.Configuration.ToolConfiguration;

    public class ToolConfigurationStore : MarshalByRefObject, IToolConfigurationStore
    {
        private static readonly SerializationFormat DefaultSerializationFormat = new DataSet().RemotingFormat;

        /// <summary>
        /// Asks RemotingHelper for the object published as ToolConfigurationStore at the connect
        /// point that ConnectPointManager prefers. Any exception is logged at verbose level and
        /// null is returned, so callers must handle a missing store.
        /// </summary>
        protected static IToolConfigurationStore ConnectToRemoteStore()
        {
            try
            {
                return RemotingHelper.GetRemoteObject<IToolConfigurationStore>("ToolConfigurationStore", Common.Remoting.ConnectPointManager.GetPreferredConnectPoint());
            }
            catch (Exception ex)
            {
                Logging.Default.Verbose("Unable to connect to remote tool configuration store at this time.", ex);
            }
            return null;
        }

        public static CommonToolConfiguration[] GetToolConfigurations(string product)
        {
            Logging.Default.Verbose(string.Format("Getting tool configurations for product '{0}'.", product));

            using (var context = new ConfigurationContext())
            {
                var configs = new List<CommonToolConfiguration>();

                // Rows are filtered by exact product name; the numeric WriteToFile column maps to
                // true only when it equals 1, and any other value reads as false.
                foreach (var tc in context.ToolConfigurations
                    .Select(tc => tc)
                    .Where(tc => tc.ProductName == product))
                {
                    configs.Add(new CommonToolConfiguration(tc.DisplayName, tc.Description, tc.ToolType, tc.PermissionType, tc.ProductName, tc.ParameterFormat, tc.Mappings, tc.FilePath, tc.FileFormat, tc.Location, tc.WriteToFile == 1, tc.DisableTool));
                }

                // An unknown product gives an empty array, not null.
                return configs.ToArray();
            }
        }

        public static CommonToolConfiguration[] GetToolConfigurationsByName(string product, string name)
        {
            Logging.Default.Verbose(string.Format("Getting tool configurations for product '{0}' by name {1}.", product, name));

            using (var context = new ConfigurationContext())
            {
                // Keeps rows matching both product and display name; the array may hold several
                // entries or none.
                return context.ToolConfigurations
                    .Where(t => t.ProductName == product && t.DisplayName == name)
                    .Select(info => new CommonToolConfiguration(
                                                info.DisplayName,
                                                info.Description,
                                                info.ToolType,
                                                info.PermissionType,
                                                info.ProductName,
                                                info.ParameterFormat,
                                                info.Mappings,
                                                info.FilePath,
                                                info.FileFormat,
                                                info.Location,
                                                info.WriteToFile == 1 ? true : false,
                                                info.DisableTool)).ToArray();
            }
        }

        public static void UpdateToolConfigurations(CommonToolConfiguration toolConfiguration, string productName)
        {
            // An empty ProductName or DisplayName throws InvalidConstraintException before any
            // database call.
            if (string.IsNullOrEmpty(toolConfiguration.ProductName) ||
                string.IsNullOrEmpty(toolConfiguration.DisplayName))
            {
                throw new InvalidConstraintException("ProductName and DisplayName are required fields.");
            }

            Logging.Default.Verbose("Saving tool configurations to local store.");

            using (var context = new ConfigurationContext())
            {
                // The async update is waited on, so the method returns only after the save;
                // WriteToFile is stored as 1 when true and 0 otherwise, matching the read mapping.
                context.ToolConfigurationsUpdateAsync(
                    toolConfiguration.DisplayName,
                    toolConfiguration.Description,
                    toolConfiguration.ToolType,
                    toolConfiguration.PermissionType,
                    toolConfiguration.ProductName,
                    toolConfiguration.ParameterFormat,
                    toolConfiguration.AppMappings,
                    toolConfiguration.FilePath,
                    toolConfiguration.FileContextFormat,
                    toolConfiguration.Location,
                    (short)(toolConfiguration.WriteToFile == true ? 1 : 0),
                    toolConfiguration.DisableTool).GetAwaiter().GetResult();
            }         
        }

        /// <summary>
        /// Unlike the other operations this is an instance method; it removes by product and
        /// display name and waits synchronously for the database call.
        /// </summary>
        public void RemoveToolConfiguration(string product, string name)
        {
            Logging.Default.Verbose(string.Format("Removing tool configuration {0}.", name));

            using (var context = new ConfigurationContext())
            {
                context.ToolConfigurationRemoveAsync(product, name).GetAwaiter().GetResult();
            }
        }

        #region IToolConfigurationStore Members

        /// <summary>
        /// The interface members forward to the static methods, so callers through the interface,
        /// local or remoted, run the same code.
        /// </summary>
        CommonToolConfiguration[] IToolConfigurationStore.GetToolConfigurations(string productName)
        {
            return GetToolConfigurations(productName);
        }

        CommonToolConfiguration[] IToolConfigurationStore.GetToolConfigurationsByName(string productID, string name)
        {
            return GetToolConfigurationsByName(productID, name);
        }

        void IToolConfigurationStore.UpdateToolConfigurations(CommonToolConfiguration tool, string productID)
        {
            UpdateToolConfigurations(tool, productID);
        }

        void IToolConfigurationStore.RemoveToolConfiguration(string productID, string name)
        {
            RemoveToolConfiguration(productID, name);
        }

        #endregion     
    }
}
