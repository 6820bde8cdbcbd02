/*
 * Plain record pairing a user ID with a facility ID; the expression-bodied getters behave like the
 * block getters elsewhere, and zero or negative IDs are stored unchecked.
 */
namespace Meltavex.Security
{
  public class UserFacilityEntity
  {
    private int _UserID;

    public int UserID
    {
      get => _UserID;
      set
      {
        if (_UserID != value)
        {
          _UserID = value;
        }
      }
    }

    private int _FacilityID;

    public int FacilityID
    {
      get => _FacilityID;
      set
      {
        if (_FacilityID != value)
        {
          _FacilityID = value;
        }
      }
    }
  }
}
