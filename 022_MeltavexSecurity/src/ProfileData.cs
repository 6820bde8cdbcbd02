/*
 * Holds one stored profile property for a user and product: a text form and a byte form of its
 * value, plus the time it was last updated. Setters store what they are given, except the date
 * setter, which first normalises its value to local time.
 */
using System;


namespace Meltavex.Security
{
  public class ProfileData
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

    private string _PropertyName;
    public string PropertyName
    {
      get { return _PropertyName; }
      set
      {
        if( _PropertyName != value )
        {
          _PropertyName = value;
        }
      }
    }

    private string _PropertyValuesString ;
    public string PropertyValuesString 
    {
      get { return _PropertyValuesString; }
      set
      {
        if( _PropertyValuesString != value)
        {
          _PropertyValuesString = value;
        }
      }
    }

    /// <summary>
    /// The caller's array instance is kept, not copied, and != compares references, so later
    /// changes to that array show through this property.
    /// </summary>
    private byte[] _PropertyValuesBinary;
    public byte[] PropertyValuesBinary 
    {
      get { return _PropertyValuesBinary; }
      set
      {
        if( _PropertyValuesBinary != value)
        {
          _PropertyValuesBinary = value;
        }
      }
    }

    private DateTime _LastUpdatedDate;
    public DateTime LastUpdatedDate 
    {
      get { return _LastUpdatedDate; }
      set 
      {
        // Utc input moves to the local clock; Unspecified input is treated as local, keeping its
        // clock time but gaining Kind Local.
        if(value.Kind != DateTimeKind.Local)
        {
          value = value.ToUniversalTime().ToLocalTime();
        }
        
        if( _LastUpdatedDate != value)
        {
          _LastUpdatedDate = value; 
        }
      }
    }
  }
}
