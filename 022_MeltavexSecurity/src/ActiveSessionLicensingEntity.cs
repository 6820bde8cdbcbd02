/*
 * Groups a user ID, an IP address and a product ID with a nullable Sessions count, as plain
 * settable properties with no logic of their own.
 */
namespace Meltavex.Security;

/// <summary>
/// SecurityServer ActiveSessionLicensing Entity class
/// </summary>
public class ActiveSessionLicensingEntity {

	private int _UserID;
	private string _IPAddress;
	private int _ProductID;
	private long? _Sessions;
	
	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public ActiveSessionLicensingEntity()
	{
	}

	#endregion

	#region Public Properties

	public int UserID
	{
		get { return _UserID;  }
		set
		{
			if(_UserID != value) _UserID = value;
		}
	}

	public string IPAddress
	{
		get { return _IPAddress;  }
		set
		{
			if(_IPAddress != value) _IPAddress = value;
		}
	}

	public int ProductID
	{
		get { return _ProductID;  }
		set
		{
			if(_ProductID != value) _ProductID = value;
		}
	}

	/// <summary>
	/// Nullable, so a missing count stays null rather than becoming zero, and no range check is
	/// made on set.
	/// </summary>
	public long? Sessions
	{
		get { return _Sessions;  }
		set
		{
			if(_Sessions != value) _Sessions = value;
		}
	}

	#endregion

	#region Public Methods
	#endregion	
}
