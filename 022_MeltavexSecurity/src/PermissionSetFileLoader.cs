/*
 * Builds a per-role file path from a folder and a role name, then hands that path to
 * SecureFileLoader to read a PermissionSet.
 */
using System.IO;
using Meltavex.Common.Configuration;

namespace Meltavex.Security
{
	///==========================================================================
	/// <summary>
	/// Testable file loader.
	/// </summary>
	public class PermissionSetFileLoader : IPermissionSetLoader
	{
		private readonly string FilePathFormat;

		public PermissionSetFileLoader(string permissionsFolder)
		{
			// {0} is the role name and {1} the loader's default extension, both filled by
			// string.Format at load time.
			FilePathFormat = Path.Combine(permissionsFolder, "{0}.permissions.{1}");
		}

		public PermissionSetFileLoader()
			: this(Path.Combine(PackageSettings.InstallPath, "Permissions"))
		{}

		PermissionSet IPermissionSetLoader.LoadPermissionSet(string name)
		{
			return SecureFileLoader.Load<PermissionSet>(
				string.Format(FilePathFormat, name, SecureFileLoader.DefaultFileExtension));
		}
	}
}
