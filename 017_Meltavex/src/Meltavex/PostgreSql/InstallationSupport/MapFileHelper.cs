/*
 * Makes sure pg_ident.conf in a data directory holds a map named domain_map, which strips an
 * @DOMAIN suffix from system user names. The suffix is the machine's NetBIOS domain when it is
 * domain-joined, otherwise its machine name. The netapi32 calls detect the join and read the
 * domain, freeing each buffer they return.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Meltavex.PostgreSql.InstallationSupport
{
	public class MapFileHelper
	{
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WorkstationInfo100
		{
			public int PlatformID;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string ComputerName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string LanGroup;
			public int MajorVersion;
			public int MinorVersion;
		}

		public enum NetJoinStatus
		{
			NetSetupUnknownStatus = 0,
			NetSetupUnjoined,
			NetSetupWorkgroupName,
			NetSetupDomainName
		}

		[DllImport("netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern int NetWkstaGetInfo(
			string server,
			int level,
			out IntPtr info);

		[DllImport("netapi32.dll")]
		private static extern int NetApiBufferFree(IntPtr pBuf);

		[DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int NetGetJoinInformation(
			string server,
			out IntPtr domain,
			out NetJoinStatus status);

		private const string _FileName = "pg_ident.conf";
		internal const string DefaultMapName = "domain_map";

		public void EnsureDefaultMapExists(string pgDataDirectory)
		{
			var confFile = Path.Combine(pgDataDirectory, _FileName);

			if (!File.Exists(confFile))
			{
				throw new FileNotFoundException("Unable to find the mapping file.",
												confFile);
			}

			var lines = new List<string>(File.ReadAllLines(confFile));

			// Any line beginning with domain_map counts as present, so nothing is appended twice;
			// a commented #domain_map line does not count.
			if (lines.Any(line => line.StartsWith(DefaultMapName)))
			{
				return;
			}

			var mapName = RegExEncode(GetNetBiosDomainOrMachineName());
			// For a domain my-dom.lan the line reads domain_map, tabs, /^(.*)@my\-dom\.lan$, tabs,
			// \1. The regex captures the part before @, and \1 makes that the database user name.
			var content = string.Concat(DefaultMapName, "\t\t",
										"/^(.*)@", mapName, "$\t\t",
										"\\1");

			lines.Add(content);

			// The whole file is rewritten as UTF-8 without a byte-order mark.
			File.WriteAllLines(confFile,
							   lines,
							   new UTF8Encoding(false));
		}

		public static string GetNetBiosDomainOrMachineName()
		{
			if (!PartOfDomain())
			{
				return Environment.MachineName;
			}

			var pBuf = IntPtr.Zero;

			var returnCode = NetWkstaGetInfo(null,
											 100,
											 out pBuf);

			if (returnCode != 0)
			{
				throw new System.ComponentModel.Win32Exception((int)returnCode);
			}

			// PtrToStructure copies the strings into managed memory, so the buffer can be freed
			// before LanGroup, the domain name at level 100, is returned.
			var info = (WorkstationInfo100)Marshal.PtrToStructure(pBuf, typeof(WorkstationInfo100));

			NetApiBufferFree(pBuf);

			return info.LanGroup;
		}

		public static bool PartOfDomain()
		{
			int returnCode;
			IntPtr pBuf;
			NetJoinStatus status;

			returnCode = NetGetJoinInformation(null,
											   out pBuf,
											   out status);

			if (pBuf != IntPtr.Zero)
			{
				NetApiBufferFree(pBuf);
			}

			if(returnCode != 0)
			{
				throw new System.ComponentModel.Win32Exception(returnCode);
			}

			// Only a domain join gives true; a workgroup or unjoined machine gives false. A
			// nonzero code becomes a Win32Exception only after the buffer is freed.
			return status == NetJoinStatus.NetSetupDomainName;
		}

		public static string RegExEncode(string domain)
		{
			// Only hyphens and dots are escaped; other regex characters pass through unchanged.
			return domain.Replace("-", "\\-").Replace(".", "\\.");
		}
	}
}
