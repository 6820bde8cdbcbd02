/*
 * Gives settings created through this class an application name fixed once per process: the title
 * from the AssemblyTitleAttribute of RepresentativeAssembly when present and non-empty, otherwise
 * the current process name. Both constructors pass that name to the base Settings constructors as
 * the application.
 */
using System.Reflection;
using System.Diagnostics;

namespace Meltavex.Common.Configuration
{
	/// <summary>
	/// Settings for a Meltavex application.
	/// </summary>
	public class ApplicationSettings : Settings
    {
		public static readonly string ApplicationName;

        static ApplicationSettings()
        {
			// The process name stays as the fallback when no usable title is found.
			ApplicationName = Process.GetCurrentProcess().ProcessName;
			if (RepresentativeAssembly != null)
			{
				object[] atts = RepresentativeAssembly.GetCustomAttributes(typeof (AssemblyTitleAttribute), true);
				if (atts != null && atts.Length != 0 && atts[0] is AssemblyTitleAttribute)
				{
					AssemblyTitleAttribute att = atts[0] as AssemblyTitleAttribute;

					if (att.Title.Length > 0)
					{
						ApplicationName = att.Title;
					}
				}
			}
        }

		/// <summary>
		/// Create settings for an application.
		/// </summary>
		public ApplicationSettings() : base(ApplicationName) { }

        public ApplicationSettings(string edition) : base(ApplicationName, edition) { }
    }
}
