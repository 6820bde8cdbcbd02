/*
 * Plain data record for one user-to-role assignment, joining the user's ID and names and the
 * role's ID and name with product ID, product name and short name. All properties are independent
 * stored values.
 */
namespace Meltavex.Security
{
  public class UsersInRoleEntity
  {
    private int _UserID;
    public int UserID
    {
      get { return _UserID; }
      set
      {
        if( _UserID != value )
        {
          _UserID = value;
        }
      }
    }

    private string _UserName;
    public string UserName 
    {
      get { return _UserName; }
      set
      {
        if( _UserName != value)
        {
          _UserName = value;
        }
      }
    }

    /// <summary>
    /// Zero or negative IDs are stored as given; the class does not check that the role exists.
    /// </summary>
    private int _RoleID;
    public int RoleID 
    {
      get { return _RoleID; }
      set
      {
        if( _RoleID != value)
        {
          _RoleID = value;
        }
      }
    }

    private string _RoleName ;
    public string RoleName
    {
      get { return _RoleName; }
      set
      {
        if( _RoleName != value)
        {
          _RoleName = value;
        }
      }
    }

    private string _ProductName ;
    public string ProductName
    {
      get { return _ProductName; }
      set
      {
        if( _ProductName != value)
        {
          _ProductName = value;
        }
      }
    }

    /// <summary>
    /// No check ties ProductID to ProductName; each is set on its own.
    /// </summary>
    private int _ProductID;
    public int ProductID 
    {
      get { return _ProductID; }
      set
      {
        if( _ProductID != value)
        {
          _ProductID = value;
        }
      }
    }
    
    private string _LastName ;
    public string LastName
    {
      get { return _LastName; }
      set
      {
        if( _LastName != value)
        {
          _LastName = value;
        }
      }
    }

    private string _FirstName ;
    public string FirstName
    {
      get { return _FirstName; }
      set
      {
        if( _FirstName != value)
        {
          _FirstName = value;
        }
      }
    }
    
    /// <summary>
    /// FullName is stored separately, not built from FirstName and LastName, so it can disagree
    /// with them if only one side is set.
    /// </summary>
    private string _FullName ;
    public string FullName
    {
      get { return _FullName; }
      set
      {
        if( _FullName != value)
        {
          _FullName = value;
        }
      }
    }

    /// <summary>
    /// Stored as given; nothing here derives it from ProductName or any other field.
    /// </summary>
    private string _ShortName ;
    public string ShortName
    {
      get { return _ShortName; }
      set
      {
        if( _ShortName != value)
        {
          _ShortName = value;
        }
      }
    }
  }
}
