/*
 * Pairs a medical group ID with a user ID and nothing else. Both are plain ints that default to 0
 * until set.
 */
namespace Meltavex.Security;

/// <summary>
/// SecurityServer MedicalGroupsWithoutFacility Entity class
/// </summary>
public class MedicalGroupsWithoutFacilityEntity
{
	private int _MedicalGroupID;
	private int _UserID;
	
	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public MedicalGroupsWithoutFacilityEntity()
	{
	}

	#endregion

	#region Public Properties

	/// <summary>
	/// No validation is done, so zero or negative IDs are stored as given.
	/// </summary>
	public int MedicalGroupID
	{
		get { return _MedicalGroupID;  }
		set
		{
			if(_MedicalGroupID != value) _MedicalGroupID = value;
		}
	}

	public int UserID
	{
		get { return _UserID;  }
		set
		{
			if(_UserID != value) _UserID = value;
		}
	}

	#endregion

	#region Public Methods
	#endregion	
}
