/*
 * Pairs a session identifier with a single permission string and holds no logic beyond plain
 * getters and setters.
 */
using System;

namespace Meltavex.Security;

/// <summary>
/// SecurityServer ActiveSessionPermission Entity class
/// </summary>
public class ActiveSessionPermissionEntity
{
	private Guid _SessionID;
	private string _Permission;
	
	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public ActiveSessionPermissionEntity()
	{
	}

	#endregion

	#region Public Properties

	public Guid SessionID
	{
		get { return _SessionID;  }
		set
		{
			if(_SessionID != value) _SessionID = value;
		}
	}

	public string Permission
	{
		get { return _Permission;  }
		set
		{
			// String inequality compares contents, so an equal string held in a new instance
			// leaves the old reference in place.
			if(_Permission != value) _Permission = value;
		}
	}

	#endregion

	#region Public Methods
	#endregion	
}
