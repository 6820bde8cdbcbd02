/*
 * Holds a patient group's ID, name, description and default flag as plain settable properties.
 */
namespace Meltavex.Security;

/// <summary>
/// SecurityServer PatientGroup Entity class
/// </summary>
public class PatientGroupEntity
{
	private int _PatientGroupID;
	private string _Name;
	private string _Description;
	private bool _IsDefault;
	
	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public PatientGroupEntity()
	{
	}

	#endregion

	#region Public Properties

	public int PatientGroupID
	{
		get { return _PatientGroupID;  }
		set
		{
			if(_PatientGroupID != value) _PatientGroupID = value;
		}
	}

	/// <summary>
	/// String inequality compares contents, so an equal string leaves the held reference unchanged.
	/// </summary>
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
	/// A plain flag that defaults to false; setting it on one instance does not clear it on others.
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
