/*
 * Plain data record describing a role within a product: its numeric ID, name and description.
 * Every setter compares before assigning, which only skips rewriting an identical value; there is
 * no change notification or validation, so null and empty strings are stored as given.
 */
namespace Meltavex.Security
{
  public class RoleEntity
  {
    private int _ProductID;
    public int ProductID
    {
      get { return _ProductID; }
      set
      {
        if( _ProductID != value )
        {
          _ProductID = value;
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

    private string _Description ;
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
  }
}
