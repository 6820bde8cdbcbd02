/*
 * Plain data record linking a role, by ID and name, to a named group within a product. Setters do
 * no validation: any int, including zero or negative, and any string, including null, is stored as
 * is.
 */
namespace Meltavex.Security
{
  public class RoleGroupEntity
  {
    private string _GroupName;
    public string GroupName
    {
      get { return _GroupName; }
      set
      {
        // String != compares contents, not references, so an equal string is simply not
        // reassigned.
        if( _GroupName != value )
        {
          _GroupName = value;
        }
      }
    }

    private int _RoleID;
    public int RoleID
    {
      get { return _RoleID; }
      set
      {
        if( _RoleID != value )
        {
          _RoleID = value;
        }
      }
    }

    private string _RoleName;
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
  }
}
