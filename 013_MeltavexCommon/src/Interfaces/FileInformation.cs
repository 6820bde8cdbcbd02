using System;

namespace Meltavex.Common.Interfaces
{
	/// <summary>
	/// Description of FileInformation.
	/// </summary>
	[Serializable]
	public class FileInformation
	{
		/// <summary>
		/// Name of the file
		/// </summary>
		public string Name;
		/// <summary>
		/// The length of the file.
		/// </summary>
		public long Length;
		/// <summary>
		/// The checksum of the file.
		/// </summary>
		public byte[] HashCode;
		/// <summary>
		/// A string representing the version of this file.
		/// </summary>
		public string VersionString; // file version string
		/// <summary>
		/// This member should only be true when the configuration file is updated live.
		/// It's used to ensure that a freshly cleared cache download results in a fresh
		/// file rather than pulling the configuration file out of the cache.
		/// </summary>
		public bool ShouldNotBeCached = false; // for the most part this is there for when the combination file is sent down
		public string AlternateLocation;

    
// Download Page size for acquiring file from the server.  This will be fed from the server
// to the client.
    private int _pageSize = 2*1048576;

    /// <summary>
    /// Defaults to 2 * 1048576 = 2,097,152 bytes. The setter accepts any value, including zero or
    /// negative.
    /// </summary>
    public int PageSize {
      get { return _pageSize; }
      set { _pageSize = value; }
    }

	}
}
