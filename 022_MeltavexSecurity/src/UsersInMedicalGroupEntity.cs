/*
 * Plain data record linking a user, by ID and name, to a medical group by ID and name. The names
 * are stored beside the IDs, and the class does nothing to keep the two in agreement; any int and
 * any string, null included, is accepted.
 */
namespace Meltavex.Security
{
  public class UsersInMedicalGroupEntity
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

    private int _MedicalGroupID;
    public int MedicalGroupID 
    {
      get { return _MedicalGroupID; }
      set
      {
        if( _MedicalGroupID != value)
        {
          _MedicalGroupID = value;
        }
      }
    }

    private string _MedicalGroupName;
    public string MedicalGroupName 
    {
      get { return _MedicalGroupName; }
      set
      {
        if( _MedicalGroupName != value)
        {
          _MedicalGroupName = value;
        }
      }
    }
  }
}
