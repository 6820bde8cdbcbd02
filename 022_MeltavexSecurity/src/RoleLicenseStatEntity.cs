/*
 * Plain data record for a role's session count on a report date, carrying the role, product name
 * and short name alongside. The date setter normalises its input to local time; all other setters
 * store values unchanged.
 */
using System;


namespace Meltavex.Security
{
  public class RoleLicenseStatEntity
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

    private DateTime _ReportDate;
    public DateTime ReportDate 
    {
      get { return _ReportDate; }
      set 
      {
        // Example on a machine at UTC+2: a Utc 12:00 becomes 14:00 Local, while an Unspecified
        // 12:00 is read as local, passes through 10:00 UTC and comes back as 12:00 Local.
        if(value.Kind != DateTimeKind.Local)
        {
          value = value.ToUniversalTime().ToLocalTime();
        }
        
        if( _ReportDate != value)
        {
          _ReportDate = value; 
        }
      }
    }

    /// <summary>
    /// No range check: a zero or negative count is stored as given.
    /// </summary>
    private int _SessionCount;
    public int SessionCount 
    {
      get { return _SessionCount; }
      set
      {
        if( _SessionCount != value)
        {
          _SessionCount = value;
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
