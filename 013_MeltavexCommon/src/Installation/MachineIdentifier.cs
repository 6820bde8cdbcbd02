using System;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Meltavex.Common.Configuration;
using Meltavex.Utilities.Cryptography;

namespace Meltavex.Common.Installation
{
  /// <summary>
  /// Snapshot of computer and process identity, signed with the local key so a receiver can check
  /// it against the public key it carries.
  /// </summary>
  [Serializable]
  public class MachineIdentifier
  {
    #region Fields
    private string _securityID;
    private string _computerName;
    private string _domainName;
    private string _siteCode;
    private bool? _partOfDomain;
    private string _publicKey;
    private Guid? _domainUID;
    private string _userName;
    private string _userSID;
    private string _ownerID;
    private string _signature;
    private bool? _isDomainController;
    /// <summary>
    /// Process-wide cache. It stays null when the registry read fails, so the next call tries
    /// again.
    /// </summary>
    private static bool? _IsDomainController;
    #endregion

    /// <summary>
    /// Gets identifier information about the current computer.
    /// </summary>
    public static MachineIdentifier GetIdentifier()
    {
      MachineIdentifier id = new MachineIdentifier();

      id._computerName = System.Environment.MachineName;
      id._securityID = MachineIdentity.GetMachineIdentifier();
      id._siteCode = CompanySettings.SiteCode;
      // Stays null off a domain and when the domain query fails.
      id._domainName = null;
      id.IsDomainController = GetIsDomainController();

      // Set the user name information
      WindowsIdentity identity = WindowsIdentity.GetCurrent();
      if (identity != null)
      {
        id.UserName = identity.Name;
        try
        {
        if (identity.User != null)
        {
          id.UserSID = identity.User.Value;
        }
        if (identity.Owner != null)
        {
          id.OwnerID = identity.Owner.Value;
        }
        }
        catch (NotImplementedException) // Mono: a process there has no Windows user or owner SID
        {
        }
      }
      else
      {
        id.UserName = string.Format("{0}\\{1}", System.Environment.UserDomainName, System.Environment.UserName);
      }

      // Grabbing domain information may cause issues (10 seconds + !) in larger or user misconfigured domains 
      // since member servers contact domain controller to acquire access tokens. 
      try
      {
        // A not-found error marks the machine as off domain. Any other error leaves PartOfDomain
        // null, meaning unknown.
        Domain current_domain = Domain.GetComputerDomain();
        id._domainName = current_domain.ToString();
        id._partOfDomain = true;
        id._domainUID = current_domain.GetDomainUID();
      }
      catch (ActiveDirectoryObjectNotFoundException e)
      {
        Meltavex.Instrumentation.Logging.Default.Verbose("Unable to verify domain information.", e);
        id._partOfDomain = false;
      }
      catch (Exception)
      {
      }

      CryptoKeyManager cryptoKeyManager = new CryptoKeyManager();
      // Must be set before signing because the public key is part of the signed criteria.
      id._publicKey = cryptoKeyManager.GetPublicKey();

      // ValidateIdentifier reverses these steps: it decodes the Base64 text, deserializes the
      // bytes and validates them against PublicKey.
      SignedBytes signature = SignedBytes.SignBytes(id.GetSignatureCriteria(), null, cryptoKeyManager.GetValidCurrentKeyName());

      BinaryFormatter bf = new BinaryFormatter();
      using (MemoryStream ms = new MemoryStream())
      {
        bf.Serialize(ms, signature);
        id.Signature = Convert.ToBase64String(ms.ToArray());
      }

      return id;
    }

    /// <summary>
    /// Provides the ability to deserialize this type.
    /// </summary>
    private MachineIdentifier()
    {
    }

    #region Properties

    public String SecurityID
    {
      get { return _securityID; }
    }

    public string ComputerName
    {
      get { return _computerName; }
    }

    public string DomainName
    {
      get { return _domainName; }
    }

    public string SiteCode
    {
      get { return _siteCode; }
    }

    public bool? PartOfDomain
    {
      get { return _partOfDomain; }
    }

    public Guid? DomainUID
    {
      get { return _domainUID; }
    }

    public string PublicKey
    {
      get { return _publicKey; }
      private set { _publicKey = value; }
    }

    public string UserName
    {
      get { return _userName; }
      private set { _userName = value; }
    }

    public string UserSID
    {
      get { return _userSID; }
      private set { _userSID = value; }
    }
    public string OwnerID
    {
      get { return _ownerID; }
      private set { _ownerID = value; }
    }

    public string Signature
    {
      get { return _signature; }
      private set { _signature = value; }
    }

    public bool? IsDomainController
    {
      get { return _isDomainController; }
      private set { _isDomainController = value; }
    }
    #endregion

    /// <summary>
    /// Gets the bytes representing the signature of the attributes
    /// associated with this instance.
    /// </summary>
    /// <returns></returns>
    public byte[] GetSignatureCriteria()
    {
      // ValidateIdentifier recomputes these bytes, so fields, order and separators must not
      // change. Null fields format as empty, so off a domain the domain name and UID give "..".
      // OwnerID and IsDomainController are not covered by the signature.
      return Encoding.UTF8.GetBytes(
          string.Format("{0}.{1}.{2}.{3}.{4}.{5}.{6}.{7}",
          this.SecurityID,
          this.ComputerName,
          this.DomainName,
          this.SiteCode,
          this.DomainUID,
          this.PublicKey,
          this.UserName,
          this.UserSID
        ));
    }

    public bool GetIsLSA()
    {
      // With no user name, the process is treated as possibly running as the local system account.
      if (UserName == null)
      {
        return true;
      }

      string[] userNames = UserName.Split('\\');
      // A short SID alone is not enough. The well-known SYSTEM SID "S-1-5-18" has 8 characters and
      // also needs a SYSTEM name part to match.
      if (UserSID.Length < 10)
      {
        // This SID is suspect but not sufficient without a logon account name that corresponds to that of a LSA account.
        if (userNames.Any(name => name != null && name.Equals("SYSTEM", StringComparison.InvariantCultureIgnoreCase)))
        {
          // This is most likely the LSA account.  This isn't awful but it shouldn't happen.  We will flag it as a possibility.
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// This method will ensure that the identifier was sanctioned by its owner
    /// and that the signature fields were not modified in transmission.
    /// </summary>
    public void ValidateIdentifier()
    {
      using (MemoryStream ms = new MemoryStream())
      {
        // Signature must be Base64 text, or FormatException is thrown.
        byte[] signature = Convert.FromBase64String(this.Signature);
        ms.Write(signature, 0, signature.Length);
        ms.Position = 0;

        byte[] result;
        // Both checks must pass: the signature must verify with the embedded PublicKey, and the
        // signed bytes must equal the criteria recomputed from the current fields.
        if (!SignedBytes.Validate(ms, out result, null, this.PublicKey) || !result.SequenceEqual(GetSignatureCriteria()))
        {
          throw new Exception("Could not validate identifier.");
        }
      }
    }

    public static bool? GetIsDomainController()
    {
      if (!_IsDomainController.HasValue)
      {
        try
        {
          // "LanmanNT" is the ProductType of a domain controller. A missing key or value throws,
          // is caught, and leaves the result null.
          var type = (string) Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\ProductOptions").GetValue("ProductType");
          _IsDomainController = type.Equals("LanmanNT", StringComparison.InvariantCultureIgnoreCase);
        }
        catch (Exception e)
        {
          Trace.WriteLine("Unable to determine if this machine is a Domain Controller. Error: " + e.Message);
        }
      }
      return _IsDomainController;
    }
  }

}
