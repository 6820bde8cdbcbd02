/*
 * Plain data record linking a user ID to a patient group, with the group's name, description and
 * default flag. Setters store values without checks.
 */
namespace Meltavex.Security
{
  public class UsersInPatientGroupEntity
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

    private int _PatientGroupID;
    public int PatientGroupID 
    {
      get { return _PatientGroupID; }
      set
      {
        if( _PatientGroupID != value)
        {
          _PatientGroupID = value;
        }
      }
    }

    private string _PatientGroupName;
    public string PatientGroupName 
    {
      get { return _PatientGroupName; }
      set
      {
        if( _PatientGroupName != value)
        {
          _PatientGroupName = value;
        }
      }
    }

    private string _Description;
    public string Description 
    {
      get { return _Description; }
      set
      {
        if( _Description != value)
        {
          _Description = value;
        }
      }
    }

    /// <summary>
    /// A plain bool that starts false; the class does not make it unique among a user's group
    /// records, so several records may each have it set.
    /// </summary>
    private bool _IsDefault;
    public bool IsDefault 
    {
      get { return _IsDefault; }
      set
      {
        if( _IsDefault != value)
        {
          _IsDefault = value;
        }
      }
    }
  }
}
