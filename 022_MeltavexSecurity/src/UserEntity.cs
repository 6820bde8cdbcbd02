/*
 * Full user record: identity and names, contact details, directory and authentication flags,
 * account dates, lock state and second-factor data. Every property is a plain value holder with no
 * validation or change notification; the non-nullable date setters convert input to local time,
 * and the nullable one does the same except for null. OID and AccountType are auto-properties and
 * store values directly without the compare-then-assign pattern used elsewhere, which has the same
 * effect.
 */
using System;


namespace Meltavex.Security
{
  public class UserEntity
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
    /// Strings compare by content with !=, and null or empty names are accepted.
    /// </summary>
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

    private bool _Anonymous;
    public bool Anonymous 
    {
      get { return _Anonymous; }
      set
      {
        if( _Anonymous != value)
        {
          _Anonymous = value;
        }
      }
    }

    private string _FirstName;
    public string FirstName 
    {
      get { return _FirstName; }
      set
      {
        if( _FirstName != value)
        {
          _FirstName = value;
        }
      }
    }

    private string _LastName;
    public string LastName 
    {
      get { return _LastName; }
      set
      {
        if( _LastName != value)
        {
          _LastName = value;
        }
      }
    }

    private string _HomePhone;
    public string HomePhone 
    {
      get { return _HomePhone; }
      set
      {
        if( _HomePhone != value)
        {
          _HomePhone = value;
        }
      }
    }

    private string _WorkPhone;
    public string WorkPhone 
    {
      get { return _WorkPhone; }
      set
      {
        if(_WorkPhone != value)
        {
          _WorkPhone = value;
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
    
    private string _Email;
    public string Email 
    {
      get { return _Email; }
      set
      {
        if(_Email != value)
        {
          _Email = value;
        }
      }
    }

    /// <summary>
    /// This flag and IsLDAPUser are separate fields; setting one does not change the other.
    /// </summary>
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

    private bool _IsVisible;
    public bool IsVisible 
    {
      get { return _IsVisible; }
      set
      {
        if(_IsVisible != value)
        {
          _IsVisible = value;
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

    /// <summary>
    /// Default before any set is DateTime.MinValue with Kind Unspecified; every later value is
    /// Local.
    /// </summary>
    private DateTime _LastLoginDate;
    public DateTime LastLoginDate 
    {
      get { return _LastLoginDate; }
      set 
      {
        // Example at UTC+3: a Utc 06:00 becomes 09:00 Local. An Unspecified 06:00 is read as
        // local, goes to 03:00 UTC and back, so it stays 06:00 but its Kind becomes Local.
        if(value.Kind != DateTimeKind.Local)
        {
          value = value.ToUniversalTime().ToLocalTime();
        }
        
        if( _LastLoginDate != value)
        {
          _LastLoginDate = value; 
        }
      }
    }

    private DateTime? _LastPasswordChangedDate;
    public DateTime? LastPasswordChangedDate 
    {
      get { return _LastPasswordChangedDate; }
      set 
      {
        // The null test guards .Value; null is stored as is, so assigning null clears the date.
        if(value != null && value.Value.Kind != DateTimeKind.Local)
        {
          value = value.Value.ToUniversalTime().ToLocalTime();
        }
        
        // Lifted comparison: null differs from any date, and two dates compare by ticks only.
        if( _LastPasswordChangedDate != value)
        {
          _LastPasswordChangedDate = value; 
        }
      }
    }

    private DateTime _CreatedOnDate;
    public DateTime CreatedOnDate 
    {
      get { return _CreatedOnDate; }
      set 
      {
        // A Local input skips the conversion and is stored unchanged.
        if(value.Kind != DateTimeKind.Local)
        {
          value = value.ToUniversalTime().ToLocalTime();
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

    /// <summary>
    /// Bool flags start false until set; the class ties none of them to another, so for example
    /// AccountIsLocked and AllowAutoLogin can both be true.
    /// </summary>
    private bool _AllowAutoLogin;
    public bool AllowAutoLogin 
    {
      get { return _AllowAutoLogin; }
      set
      {
        if( _AllowAutoLogin != value)
        {
          _AllowAutoLogin = value;
        }
      }
    }

    private bool _IsVendor;
    public bool IsVendor 
    {
      get { return _IsVendor; }
      set
      {
        if( _IsVendor != value)
        {
          _IsVendor = value;
        }
      }
    }

    private bool _IsLDAPUser;
    public bool IsLDAPUser
    {
      get { return _IsLDAPUser; }
      set
      {
        if (_IsLDAPUser != value)
        {
          _IsLDAPUser = value;
        }
      }
    }

    /// <summary>
    /// Auto-properties: assigned values, null included, are stored directly.
    /// </summary>
    public string OID { get; set; }
    public string AccountType { get; set; }

    /// <summary>
    /// Free-form string; its format is not checked here.
    /// </summary>
    private string _securityID;
    public string SecurityID
    {
      get { return _securityID; }
      set
      {
        if(_securityID != value)
        {
          _securityID = value;
        }
      }
    }

    /// <summary>
    /// Backs SecondFactorData despite its different name; nothing else in the class reads it.
    /// </summary>
    private string _secondFactorString;

    public string SecondFactorData
    {
      get { return _secondFactorString; }
      set
      {
        if (_secondFactorString != value)
        {
          _secondFactorString = value;
        }
      }
    }
  }
}
