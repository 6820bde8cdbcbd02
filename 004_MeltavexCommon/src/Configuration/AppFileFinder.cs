namespace Meltavex.Common.Configuration
{
    using System;
    using System.Diagnostics;
    using System.IO;

    // This class helps find some of the common configuration files for Meltavex that can be stored either in the same
    // directory with an assembly or in the product directory (ex. C:\Program Files (x86)\Meltavex\InfinityRIS\).
    // The directories between the assembly's directory and the product directory are checked first, then the
    // product directory, and finally the assembly's directory.
    public static class AppFileFinder
    {
        /// <summary>
        /// Returns false, with appFilePath empty, when no candidate exists or when the install path
        /// is unset. The install path is read first, so without it even a file beside the assembly
        /// is not found.
        /// </summary>
        public static bool TryGetAppFilePath(out string appFilePath, string appFileName, string assemblyFolder)
        {
            appFilePath = string.Empty;

            // Use the DefaultSettingsStoreFactory since this is a library and we don't know what the product
            // for sure should be.
            ISettingsStoreFactory defaultSettingsStoreFactory = new DefaultSettingsStoreFactory();
            Settings.ISettingsStore store = defaultSettingsStoreFactory.GetStore(Settings.StoreType.Ubiquitous, Settings.CompanyName, Settings.ProductName, Settings.ProductVersion, null, null);
            var productFolder = store.GetString("InstallPath", "");
            if (string.IsNullOrWhiteSpace(productFolder))
            {
                Trace.WriteLine($"Could not find {appFileName} file in the assembly's directory and could not check the product install path because it is not set.");
                return false;
            }

            DirectoryInfo productDir = new DirectoryInfo(productFolder);
            bool assemblyIsInProductFolder = (assemblyFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(productDir.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase);
            DirectoryInfo assemblyDir = new DirectoryInfo(assemblyFolder);
            // Trailing separators are trimmed on both sides so "C:\P\" and "C:\P" compare equal.
            // Case is ignored.
            bool assemblyFolderIsProductFolder = String.Equals(assemblyDir.FullName.TrimEnd(Path.DirectorySeparatorChar), productDir.FullName.TrimEnd(Path.DirectorySeparatorChar), System.StringComparison.OrdinalIgnoreCase);
            // The walk starts at the assembly's parent and stops before the product folder. The
            // assembly folder itself is checked last, after the product folder.
            if (assemblyIsInProductFolder && !assemblyFolderIsProductFolder)
            {
                // Starting above the assembly directory, look up to (but not including) the product directory
                // to see if any of the directories holds our file.
                for (DirectoryInfo currentDir = assemblyDir.Parent; !String.Equals(currentDir.FullName.TrimEnd(Path.DirectorySeparatorChar), productDir.FullName.TrimEnd(Path.DirectorySeparatorChar), System.StringComparison.OrdinalIgnoreCase); currentDir = currentDir.Parent)
                {
                    string canidatePath = Path.Combine(currentDir.FullName, appFileName);
                    if (File.Exists(canidatePath))
                    {
                        appFilePath = canidatePath;
                        return true;
                    }
                }
            }

            // The product folder wins over the assembly folder when both hold the file.
            string productDirFilePath = Path.Combine(productDir.FullName, appFileName);
            if (File.Exists(productDirFilePath))
            {
                appFilePath = productDirFilePath;
                return true;
            }
            string assemblyFilePath = Path.Combine(assemblyFolder, appFileName);
            if (File.Exists(assemblyFilePath))
            {
                appFilePath = assemblyFilePath;
                return true;
            }

            return false;
        }
    }
}
