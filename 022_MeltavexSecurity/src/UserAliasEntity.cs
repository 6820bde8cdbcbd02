/*
 * Carries a user's account details as a data record: identity (ID, user name, alias), personal and
 * contact fields, authentication and visibility flags, and account dates. All members are plain
 * get/set properties with no validation; the only logic is in the date setters, which normalise
 * incoming values to local time before storing them, so stored dates read back with Kind Local.
 * Setters compare before assigning, but since nothing else happens on change, the comparison only
 * skips writing an identical value.
 */
using System;


namespace Meltavex.Security
{
  public class UserAliasEntity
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
    /// Strings compare by content; null and empty strings pass through unchecked.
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

    private string _Alias;
    public string Alias 
    {
      get { return _Alias; }
      set
      {
        if( _Alias != value)
        {
          _Alias = value;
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
    /// Each bool flag starts false and holds whatever is assigned; the class enforces no
    /// combination between flags such as this one and Domain.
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
    /// Until first set, the getter returns DateTime.MinValue with Kind Unspecified; after any set
    /// the stored value has Kind Local.
    /// </summary>
    private DateTime _LastLoginDate;
    public DateTime LastLoginDate 
    {
      get { return _LastLoginDate; }
      set 
      {
        // Example at UTC-5: a Utc 20:00 is stored as 15:00 Local; an Unspecified 20:00 is taken as
        // local time and kept at 20:00 with Kind Local. The conversion uses the time zone of the
        // machine running the code.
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
        // Null skips conversion and is stored as null, which clears the date; the null test must
        // come first because .Value on null would throw.
        if(value != null && value.Value.Kind != DateTimeKind.Local)
        {
          value = value.Value.ToUniversalTime().ToLocalTime();
        }
        
        // The lifted != treats null and any date as different and compares two dates by ticks
        // alone, ignoring Kind.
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
        // Same normalisation as LastLoginDate: only Utc and Unspecified inputs are converted.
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
  }
}
