/*
 * Pairs a patient group's ID and name with a medical group's ID and name in one flat record with
 * plain settable properties.
 */
namespace Meltavex.Security;

/// <summary>
/// SecurityServer MedicalGroupPatientGroup Entity class
/// </summary>
public class MedicalGroupPatientGroupEntity
{
	private int _PatientGroupID;
	private string _PatientGroupName;
	private int _MedicalGroupID;
	private string _MedicalGroupName;
	
	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public MedicalGroupPatientGroupEntity()
	{
	}

	#endregion

	#region Public Properties

	/// <summary>
	/// Each ID is set apart from its name, and nothing here checks that a name matches its ID.
	/// </summary>
	public int PatientGroupID
	{
		get { return _PatientGroupID;  }
		set
		{
			if(_PatientGroupID != value) _PatientGroupID = value;
		}
	}

	public string PatientGroupName
	{
		get { return _PatientGroupName;  }
		set
		{
			if(_PatientGroupName != value) _PatientGroupName = value;
		}
	}

	/// <summary>
	/// Both IDs default to 0 until set, and any int is accepted.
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

	#endregion

	#region Public Methods
	#endregion	
}
