/*
 * Holds one named boolean setting for a medical group and a product, with an ID of its own, as
 * plain settable properties.
 */
namespace Meltavex.Security;

/// <summary>
/// SecurityServer MedicalGroupPrivilege Entity class
/// </summary>
public class MedicalGroupPrivilegeData {

	private int _ID;
	private int _MedicalGroupID;
	private int _ProductID;
	private string _Name;
	private bool _Value;
	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public MedicalGroupPrivilegeData()
	{
	}

	#endregion

	#region Public Properties

	public int ID
	{
		get { return _ID;  }
		set
		{
			if(_ID != value) _ID = value;
		}
	}

	public int MedicalGroupID
	{
		get { return _MedicalGroupID;  }
		set
		{
			if(_MedicalGroupID != value) _MedicalGroupID = value;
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
	/// Stored as given, with no case or whitespace handling.
	/// </summary>
	public string Name
	{
		get { return _Name;  }
		set
		{
			if(_Name != value) _Name = value;
		}
	}

	/// <summary>
	/// A plain bool, so it is false on a new instance, and an unset entry reads the same as one set
	/// to false.
	/// </summary>
	public bool Value
	{
		get { return _Value;  }
		set
		{
			if(_Value != value) _Value = value;
		}
	}

	#endregion

	#region Public Methods
	#endregion
}
