/*
 * Holds a facility's alias, description, contact and address fields, two images with their format
 * strings, an optional default patient group, a modification time and a default flag. Every setter
 * stores its value as given except ModifiedTime, which converts to local time.
 */
using System;

namespace Meltavex.Security;

/// <summary>
/// SecurityServer FacilityAlias Entity class
/// </summary>
public class FacilityAliasEntity
{
	/// <summary>
	/// FacilityID and Alias are separate fields; nothing here ties one to the other or checks for
	/// duplicates.
	/// </summary>
	private int _FacilityID;
	private string _Alias;
	private string _Name;
	private string _Description;
	private int? _DefaultPatientGroupID;
	private string _ContactName;
	private string _Address1;
	private string _Address2;
	private string _City;
	private string _State;
	private string _Zip;
	private string _Phone;
	private string _Fax;
	private string _Email;
	private string _WebAddress;
	private byte[] _LargeImage;
	private string _LargeImageFormat;
	private byte[] _SmallImage;
	private string _SmallImageFormat;
	private DateTime _ModifiedTime;
	private bool _IsDefault;
	
	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public FacilityAliasEntity()
	{
	}

	#endregion

	#region Public Properties

	public int FacilityID
	{
		get { return _FacilityID;  }
		set
		{
			if(_FacilityID != value) _FacilityID = value;
		}
	}

	public string Alias
	{
		get { return _Alias;  }
		set
		{
			if(_Alias != value) _Alias = value;
		}
	}

	public string Name
	{
		get { return _Name;  }
		set
		{
			if(_Name != value) _Name = value;
		}
	}

	public string Description
	{
		get { return _Description;  }
		set
		{
			if(_Description != value) _Description = value;
		}
	}

	/// <summary>
	/// Nullable, so a facility with no default patient group keeps null rather than 0.
	/// </summary>
	public int? DefaultPatientGroupID
	{
		get { return _DefaultPatientGroupID;  }
		set
		{
			if(_DefaultPatientGroupID != value) _DefaultPatientGroupID = value;
		}
	}

	public string ContactName
	{
		get { return _ContactName;  }
		set
		{
			if(_ContactName != value) _ContactName = value;
		}
	}

	public string Address1
	{
		get { return _Address1;  }
		set
		{
			if(_Address1 != value) _Address1 = value;
		}
	}

	public string Address2
	{
		get { return _Address2;  }
		set
		{
			if(_Address2 != value) _Address2 = value;
		}
	}

	public string City
	{
		get { return _City;  }
		set
		{
			if(_City != value) _City = value;
		}
	}

	public string State
	{
		get { return _State;  }
		set
		{
			if(_State != value) _State = value;
		}
	}

	public string Zip
	{
		get { return _Zip;  }
		set
		{
			if(_Zip != value) _Zip = value;
		}
	}

	public string Phone
	{
		get { return _Phone;  }
		set
		{
			if(_Phone != value) _Phone = value;
		}
	}

	public string Fax
	{
		get { return _Fax;  }
		set
		{
			if(_Fax != value) _Fax = value;
		}
	}

	public string Email
	{
		get { return _Email;  }
		set
		{
			if(_Email != value) _Email = value;
		}
	}

	public string WebAddress
	{
		get { return _WebAddress;  }
		set
		{
			if(_WebAddress != value) _WebAddress = value;
		}
	}

	/// <summary>
	/// The caller's array reference is stored without a copy, so later writes to that array show
	/// through this property. The inequality test compares references, not bytes.
	/// </summary>
	public byte[] LargeImage
	{
		get { return _LargeImage;  }
		set
		{
			if(_LargeImage != value) _LargeImage = value;
		}
	}

	/// <summary>
	/// Format strings are stored apart from their images, and setting an image neither changes nor
	/// checks its format.
	/// </summary>
	public string LargeImageFormat
	{
		get { return _LargeImageFormat;  }
		set
		{
			if(_LargeImageFormat != value) _LargeImageFormat = value;
		}
	}

	/// <summary>
	/// Same reference handling as LargeImage.
	/// </summary>
	public byte[] SmallImage
	{
		get { return _SmallImage;  }
		set
		{
			if(_SmallImage != value) _SmallImage = value;
		}
	}

	public string SmallImageFormat
	{
		get { return _SmallImageFormat;  }
		set
		{
			if(_SmallImageFormat != value) _SmallImageFormat = value;
		}
	}

	public DateTime ModifiedTime
	{
		get { return _ModifiedTime;  }
		set
		{
			// Utc input is shifted to local time, and Unspecified input keeps its clock time and
			// becomes Kind Local. At UTC-5, 20:00 Utc is stored as 15:00 Local.
			if (value.Kind != DateTimeKind.Local)
				value = value.ToUniversalTime().ToLocalTime();
			if (_ModifiedTime != value) _ModifiedTime = value;
		}
	}

	/// <summary>
	/// Defaults to false, and setting it does not clear IsDefault on any other instance.
	/// </summary>
	public bool IsDefault
	{
		get { return _IsDefault;  }
		set
		{
			if(_IsDefault != value) _IsDefault = value;
		}
	}

	#endregion

	#region Public Methods
	#endregion	
}
