/*
 * Holds the stored authentication state for one user: password salt and format, failed-attempt
 * count and time, lock and change-required flags, directory settings and second-factor data. Its
 * three date properties are nullable, so each can stay unset; their setters leave null alone and
 * normalise any other value to local time. All other members store what they are given without
 * checks.
 */
using System;


namespace Meltavex.Security
{
  public class UserAuthenticationData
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
    
    /// <summary>
    /// Kept as a string exactly as assigned; no encoding or length is checked here.
    /// </summary>
    private string _PasswordSalt;
    public string PasswordSalt 
    {
      get { return _PasswordSalt; }
      set
      {
        if( _PasswordSalt != value)
        {
          _PasswordSalt = value;
        }
      }
    }

    /// <summary>
    /// Nullable: null means no format is recorded, and the lifted != treats null and 0 as different
    /// values.
    /// </summary>
    private int? _PasswordFormat;
    public int? PasswordFormat 
    {
      get { return _PasswordFormat; }
      set
      {
        if( _PasswordFormat != value)
        {
          _PasswordFormat = value;
        }
      }
    }

    /// <summary>
    /// Null and zero are distinct states; the class does not increment or reset the count itself.
    /// </summary>
    private int? _FailedPasswordAttemptCount;
    public int? FailedPasswordAttemptCount 
    {
      get { return _FailedPasswordAttemptCount; }
      set
      {
        if( _FailedPasswordAttemptCount != value)
        {
          _FailedPasswordAttemptCount = value;
        }
      }
    }

    private DateTime? _FailedPasswordAttemptDate ;
    public DateTime? FailedPasswordAttemptDate 
    {
      get { return _FailedPasswordAttemptDate; }
      set 
      {
        // Example at UTC+1: a Utc 09:00 is stored as 10:00 Local; null bypasses the conversion and
        // is stored as null.
        if(value != null && value.Value.Kind != DateTimeKind.Local)
        {
          value = value.Value.ToUniversalTime().ToLocalTime();
        }
        
        if( _FailedPasswordAttemptDate != value)
        {
          _FailedPasswordAttemptDate = value; 
        }
      }
    }

    private DateTime? _LastPasswordChangedDate;
    public DateTime? LastPasswordChangedDate 
    {
      get { return _LastPasswordChangedDate; }
      set 
      {
        // Same rule as FailedPasswordAttemptDate: Local input is kept unchanged, Unspecified input
        // keeps its clock time and becomes Local.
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

    private DateTime? _CreatedOnDate;
    public DateTime? CreatedOnDate 
    {
      get { return _CreatedOnDate; }
      set 
      {
        // Because null is allowed here, an unset creation date reads back as null rather than
        // DateTime.MinValue.
        if(value != null && value.Value.Kind != DateTimeKind.Local)
        {
          value = value.Value.ToUniversalTime().ToLocalTime();
        }
        
        if( _CreatedOnDate != value)
        {
          _CreatedOnDate = value; 
        }
      }
    }

    private bool _AccountIsLocked ;
    public bool AccountIsLocked 
    {
      get { return _AccountIsLocked; }
      set
      {
        if(_AccountIsLocked != value)
        {
          _AccountIsLocked = value;
        }
      }
    }
    
    private bool _PasswordRequiresChange ;
    public bool PasswordRequiresChange 
    {
      get { return _PasswordRequiresChange; }
      set
      {
        if(_PasswordRequiresChange != value)
        {
          _PasswordRequiresChange = value;
        }
      }
    }
    
    private bool _UseADAuthentication;
    public bool UseADAuthentication 
    {
      get { return _UseADAuthentication; }
      set
      {
        if(_UseADAuthentication != value)
        {
          _UseADAuthentication = value;
        }
      }
    }

    private string _Domain;
    public string Domain 
    {
      get { return _Domain; }
      set
      {
        if(_Domain != value)
        {
          _Domain = value;
        }
      }
    }

    /// <summary>
    /// Opaque string stored as given; the class does not parse or check its format.
    /// </summary>
    private string _secondFactorData;
    public string SecondFactorData
    {
      get { return _secondFactorData; }
      set 
      {
        if (_secondFactorData != value)
        {
          _secondFactorData = value;
        }
      }
    }

    private bool _isLdapUser;
    public bool IsLdapUser
    {
      get { return _isLdapUser; }
      set
      {
        if (_isLdapUser != value)
        {
          _isLdapUser = value;
        }
      }
    }
  }
}
