/*
 * Joins a user ID and user name with a product ID, a comment, an enabled flag and an optional
 * license acceptance. All are plain settable properties with no logic.
 */
namespace Meltavex.Security;

/// <summary>
/// SecurityServer Membership Entity class
/// </summary>
public class MembershipEntity
{
	private int _UserID;
	private string _UserName;
	private int _ProductID;
	private string _Comment;
	private bool _Enabled;
	private bool? _AcceptedLicense;
	
	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public MembershipEntity()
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

	public string UserName
	{
		get { return _UserName;  }
		set
		{
			if(_UserName != value) _UserName = value;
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

	public string Comment
	{
		get { return _Comment;  }
		set
		{
			if(_Comment != value) _Comment = value;
		}
	}

	/// <summary>
	/// A plain bool, false on a new instance.
	/// </summary>
	public bool Enabled
	{
		get { return _Enabled;  }
		set
		{
			if(_Enabled != value) _Enabled = value;
		}
	}

	/// <summary>
	/// Nullable, so it holds three states: true, false, or null when it was never set.
	/// </summary>
	public bool? AcceptedLicense
	{
		get { return _AcceptedLicense;  }
		set
		{
			if(_AcceptedLicense != value) _AcceptedLicense = value;
		}
	}

	#endregion

	#region Public Methods
	#endregion
}
