/*
 * Holds a department's ID, name, description and enabled flag together with the ID and name of its
 * medical group, as plain settable properties.
 */
namespace Meltavex.Security;

/// <summary>
/// SecurityServer Department Entity class
/// </summary>
public class DepartmentEntity
{
	private int _DepartmentID;
	private string _DepartmentName;
	private string _Description;
	private int _MedicalGroupID;
	private string _MedicalGroupName;
	private bool _Enabled;
	
	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public DepartmentEntity()
	{
	}

	#endregion

	#region Public Properties

	public int DepartmentID
	{
		get { return _DepartmentID;  }
		set
		{
			if(_DepartmentID != value) _DepartmentID = value;
		}
	}

	public string DepartmentName
	{
		get { return _DepartmentName;  }
		set
		{
			if(_DepartmentName != value) _DepartmentName = value;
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
	/// MedicalGroupID and MedicalGroupName are set independently, and nothing here checks that the
	/// name matches the ID.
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

	/// <summary>
	/// Defaults to false on a new instance, so a department reads as disabled until Enabled is set.
	/// </summary>
	public bool Enabled
	{
		get { return _Enabled;  }
		set
		{
			if(_Enabled != value) _Enabled = value;
		}
	}

	#endregion

	#region Public Methods
	#endregion	
}
