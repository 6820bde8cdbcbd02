/*
 * Holds a medical group's ID, name and description, plus a TenantFilter string, as plain settable
 * properties without logic.
 */
namespace Meltavex.Security;

/// <summary>
/// SecurityServer MedicalGroup Entity class
/// </summary>
public class MedicalGroupEntity 
{
	private int _MedicalGroupID;
	private string _MedicalGroupName;
	private string _Description;
	private string _TenantFilter;

	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public MedicalGroupEntity()
	{
	}

	#endregion

	#region Public Properties

	/// <summary>
	/// Zero on a new instance until it is set.
	/// </summary>
	public int MedicalGroupID
	{
		get { return _MedicalGroupID;  }
		set
		{
			if(_MedicalGroupID != value) _MedicalGroupID = value;
		}
	}

	public string MedicalGroupName
	{
		get { return _MedicalGroupName;  }
		set
		{
			if(_MedicalGroupName != value) _MedicalGroupName = value;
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
	/// Stored exactly as given, and null is accepted. This class neither parses nor applies the
	/// filter, so any format rules live with the code that reads it.
	/// </summary>
	public string TenantFilter
	{
		get { return _TenantFilter;  }
		set
		{
			if(_TenantFilter != value) _TenantFilter = value;
		}
	}

	#endregion

	#region Public Methods
	#endregion
}
