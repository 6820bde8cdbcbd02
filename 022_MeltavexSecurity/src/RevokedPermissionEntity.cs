/*
 * Plain data record pairing a role ID with a permission string; each setter stores the new value
 * after an equality check that only skips an identical assignment.
 */
namespace Meltavex.Security
{
  public class RevokedPermissionEntity
  {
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

    private string _Permission;
    public string Permission 
    {
      get { return _Permission; }
      set
      {
        if( _Permission != value)
        {
          _Permission = value;
        }
      }
    }
  }
}
