/*
 * Plain data record holding a session timeout setting for one role; the code fixes no unit and
 * checks no range, so zero and negative values are stored as given.
 */
namespace Meltavex.Security
{
  public class RoleOptionEntity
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

    private int _SessionTimeout;
    public int SessionTimeout 
    {
      get { return _SessionTimeout; }
      set
      {
        if( _SessionTimeout != value)
        {
          _SessionTimeout = value;
        }
      }
    }
  }
}
