/*
 * Holds a product's ID, product name, short name, description and two server strings as plain
 * settable properties with no logic.
 */
namespace Meltavex.Security;

/// <summary>
/// SecurityServer Product Entity class
/// </summary>
public class ProductEntity
{
	private int _ProductID;
	private string _ProductName;
	private string _Description;
	private string _ActiveServer;
	private string _ShortName;
	private string _PreferredBackupServer;
	
	#region Constructors

	/// <summary>
	/// Constructor
	/// </summary>
	public ProductEntity()
	{
	}

	#endregion

	#region Public Properties

	public int ProductID
	{
		get { return _ProductID;  }
		set
		{
			if(_ProductID != value) _ProductID = value;
		}
	}

	public string ProductName
	{
		get { return _ProductName;  }
		set
		{
			if(_ProductName != value) _ProductName = value;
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
	/// ActiveServer and PreferredBackupServer are independent strings, and nothing here checks
	/// their format or stops them from being equal.
	/// </summary>
	public string ActiveServer
	{
		get { return _ActiveServer;  }
		set
		{
			if(_ActiveServer != value) _ActiveServer = value;
		}
	}

	/// <summary>
	/// ShortName is not derived from ProductName; each is stored as set, and null is accepted.
	/// </summary>
	public string ShortName
	{
		get { return _ShortName;  }
		set
		{
			if(_ShortName != value) _ShortName = value;
		}
	}

	public string PreferredBackupServer
	{
		get { return _PreferredBackupServer;  }
		set
		{
			if(_PreferredBackupServer != value) _PreferredBackupServer = value;
		}
	}

	#endregion

	#region Public Methods
	#endregion	
}
