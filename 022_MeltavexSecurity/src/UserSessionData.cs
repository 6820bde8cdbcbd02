/*
 * Carries the details of one user session: user, session GUID, expiry, password-change date,
 * product and several session flags. Its expiry is kept in UTC while its password-change date is
 * kept in local time, each setter converting input to its target Kind before storing; other
 * members are stored as given.
 */
using System;


namespace Meltavex.Security
{
  public class UserSessionData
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
    /// Guid.Empty is accepted; nothing here generates or checks the ID.
    /// </summary>
    private Guid _SessionID;
    public Guid SessionID 
    {
      get { return _SessionID; }
      set
      {
        if( _SessionID != value)
        {
          _SessionID = value;
        }
      }
    }

    private DateTime _ExpirationUtc;
    public DateTime ExpirationUtc 
    {
      get { return _ExpirationUtc; }
      set 
      {
        // Mirror of the local-time rule: Local input is converted to UTC, while Unspecified input
        // is read as UTC by ToLocalTime, so its clock time is kept and its Kind becomes Utc.
        if(value.Kind != DateTimeKind.Utc)
        {
          // Example at UTC+2: Local 14:00 is stored as 12:00 Utc; Unspecified 12:00 goes to 14:00
          // Local and back, ending as 12:00 Utc.
          value = value.ToLocalTime().ToUniversalTime();
        }
        
        if( _ExpirationUtc != value)
        {
          _ExpirationUtc = value; 
        }
      }
    }

    private DateTime? _LastPasswordChangedDate;
    public DateTime? LastPasswordChangedDate 
    {
      get { return _LastPasswordChangedDate; }
      set 
      {
        // Unlike ExpirationUtc, this date is normalised to local time; null is stored unchanged.
        if(value != null && value.Value.Kind != DateTimeKind.Local)
        {
          value = value.Value.ToUniversalTime().ToLocalTime();
        }
        
        if( _LastPasswordChangedDate != value)
        {
          _LastPasswordChangedDate = value; 
        }
      }
    }

    private bool _NonHumanAccount ;
    public bool NonHumanAccount 
    {
      get { return _NonHumanAccount; }
      set
      {
        if(_NonHumanAccount != value)
        {
          _NonHumanAccount = value;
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
    private bool _IsSystem;
    public bool IsSystem 
    {
      get { return _IsSystem; }
      set
      {
        if(_IsSystem != value)
        {
          _IsSystem = value;
        }
      }
    }

    private bool _IsLimitedUse;
    public bool IsLimitedUse 
    {
      get { return _IsLimitedUse; }
      set
      {
        if(_IsLimitedUse != value)
        {
          _IsLimitedUse = value;
        }
      }
    }

    private string _SessionScope;
    public string SessionScope 
    {
      get { return _SessionScope; }
      set
      {
        if( _SessionScope != value)
        {
          _SessionScope = value;
        }
      }
    }

    /// <summary>
    /// Nullable: null differs from 0 under the lifted !=; nothing ties it to IsLimitedUse.
    /// </summary>
    private long? _LimitedUseID;
    public long? LimitedUseID 
    {
      get { return _LimitedUseID; }
      set
      {
        if( _LimitedUseID != value)
        {
          _LimitedUseID = value;
        }
      }
    }
  }
}
