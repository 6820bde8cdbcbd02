/*
 * Holds one serializable custom tool definition: display text, integer tool and permission types,
 * product, parameter and file formats, location, scope flags and source details. App mappings live
 * in a single string, and the two static helpers convert that string to and from a dictionary,
 * joining key and value with a comma and pairs with a semicolon. Tool and permission types are
 * plain ints, so values outside ToolType or PermissionType are accepted.
 */
using System;
using System.Collections.Generic;

namespace Meltavex.Common.Configuration
{
    [Serializable]
	public class ToolConfiguration
	{
		/// <summary>
		/// Joins a key to its value; parsing splits at the first comma only, so values may contain
		/// commas but keys may not.
		/// </summary>
		static readonly char SEPARATOR = ',';
		/// <summary>
		/// Separates pairs, so neither keys nor values may contain a semicolon.
		/// </summary>
		static readonly char DELIMITER = ';';
        public const string TOOL_ID_PREFIX = "CustomToolConfiguration";
		#region Constructor
        /// <summary>
        /// Identifiers, source details and the scope flags are not set here and keep their defaults
        /// until their setters run.
        /// </summary>
        public ToolConfiguration(string displayName, string description,
            int toolType, int permission, string productName, string parameterFormat, string mappings,
            string filePath, string fileFormat, string location, bool writeToFile, bool disableTool)
        {
            _displayName = displayName;
            _description = description;
            _toolType = toolType;
            _permissionType = permission;
            _productName = productName;
            _parameterFormat = parameterFormat;
            _mappings = mappings;
            _filePath = filePath;
            _fileFormat = fileFormat;
            _location = location;
            _writeToFile = writeToFile;
            _disableTool = disableTool;
		}
		#endregion

		#region Fields
		private string _displayName = "";
		private string _description = "";
		private int _toolType;
		private int _permissionType;
		private string _productName = "";
		private string _parameterFormat = "";
		private string _mappings;
		private string _filePath = "";
		private string _fileFormat = "";
		private string _location = "";
		private bool _writeToFile;
		private bool _isStudyRelated;
		private bool _isSeriesRelated;
		private bool _isImageRelated;
		private bool _disableTool;
		private string _toolIdentifier = "";
		private string _sourceName = "";
		private string _sourceIdentifier = "";
		/// <summary>
		/// Not serialized, so a deserialized copy reports false for IsListFileRelated.
		/// </summary>
		[NonSerialized]
		private bool _isListFileRelated;
		#endregion

		#region Properties
		public bool IsStudyRelated
		{
			get { return _isStudyRelated; }
			set { _isStudyRelated = value; }
		}

		public bool IsSeriesRelated
		{
			get { return _isSeriesRelated; }
			set { _isSeriesRelated = value; }
		}

		public bool IsImageRelated
		{
			get { return _isImageRelated; }
			set { _isImageRelated = value; }
		}

		public bool IsListFileRelated
		{
			get { return _isListFileRelated; }
			set { _isListFileRelated = value; }
		}

		public string ToolIdentifier
		{
            get { return _toolIdentifier; }
			// Setting 42 stores CustomToolConfiguration_42; assigning a value read back from this
			// getter adds the prefix a second time.
			set { _toolIdentifier = String.Format("{0}_{1}", TOOL_ID_PREFIX, value); }
		}

		public string SourceIdentifier
		{
			get { return _sourceIdentifier; }
			set { _sourceIdentifier = value; }
		}

		public string SourceName
		{
			get { return _sourceName; }
			set { _sourceName = value; }
		}
		
		public string DisplayName
		{
			get { return _displayName; }
			set { _displayName = value; }
		}

		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		public int ToolType
		{
			get 
            {
                // A stored 2, one past Local, is rewritten to Local (1) on read; other values,
                // including 0 for Web, pass through unchanged.
                if (_toolType == ((int)global::Meltavex.Common.Configuration.ToolType.Local) + 1)
                {
                    _toolType = ((int)global::Meltavex.Common.Configuration.ToolType.Local);
                }
                return _toolType; 
            }
			set { _toolType = value; }
		}

		public int PermissionType
		{
			get { return _permissionType; }
			set { _permissionType = value; }
		}

		public string ProductName
		{
			get { return _productName; }
			set { _productName = value; }
		}

		public string ParameterFormat
		{
			get { return _parameterFormat; }
			set { _parameterFormat = value; }
		}

		public string FilePath
		{
			get { return _filePath; }
			set { _filePath = value; }
		}

		public string FileContextFormat
		{
			get { return _fileFormat; }
			set { _fileFormat = value; }
		}

		public string Location
		{
			get { return _location; }
			set { _location = value; }
		}

		public string AppMappings
		{
			get { return _mappings; }
			set { _mappings = value; }
		}

		public bool WriteToFile
		{
			get { return _writeToFile; }
			set { _writeToFile = value; }
		}

		public bool DisableTool
		{
			get { return _disableTool; }
			set { _disableTool = value; }
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Pairs follow dictionary enumeration order: {a:1, b:2} gives a,1;b,2. The countdown puts
		/// a semicolon only between pairs, so none trails, and an empty dictionary gives an empty
		/// string.
		/// </summary>
		public static string ExtractMappingData(Dictionary<string, string> sourceMappings)
		{
			string allMappings = "";
			int count = sourceMappings.Keys.Count;
			foreach (string item in sourceMappings.Keys)
			{
				allMappings += item;
				allMappings += SEPARATOR;
				allMappings += sourceMappings[item];
				count--;
				if (count > 0)
				{
					allMappings += DELIMITER;
				}
			}
			return allMappings;
		}

		/// <summary>
		/// Reverses ExtractMappingData; an empty string gives an empty dictionary, and a null
		/// string throws on the Equals call.
		/// </summary>
		public static Dictionary<string, string> AddToMappingList(string source)
		{
			Dictionary<string, string> mapping =
				new Dictionary<string, string>();

			if (!source.Equals(""))
			{
				string[] keyValues = source.Split(DELIMITER);
				for (int i = 0; i < keyValues.Length; i++)
				{
					// An entry of a,1,2 gives key a with value 1,2; an entry without a comma, such
					// as the empty one after a trailing semicolon, makes Substring throw.
					int iIndex = keyValues[i].IndexOf(SEPARATOR);
					string key = keyValues[i].Substring(0, iIndex);
					string value = keyValues[i].Substring(iIndex + 1);
					// For a repeated key the first pair wins: a,1;a,2 maps a to 1.
					if (!mapping.ContainsKey(key))
					{
						mapping.Add(key, value);
					}
				}
			}
			return mapping;
		}
		#endregion
	}
}
