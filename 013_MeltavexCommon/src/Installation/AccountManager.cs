using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Meltavex.Utilities;
using Meltavex.Utilities.Cryptography;

namespace Meltavex.Common.Installation
{
  /// <summary>
  /// Creates and checks Windows accounts, working against the computer's domain when one is found
  /// and against the local machine otherwise.
  /// </summary>
  public class AccountManager : IAccountManager
  {
    #region Static variables and methods

    /// <summary>
    /// Static, so every AccountManager in the process shares one store. Keys are lowercased account
    /// names and values stay encrypted.
    /// </summary>
    private static Dictionary<string, string> _EncryptedCredentials = new Dictionary<string, string>();

    public const string NRServicesUser = "nrsvc";
    public const string PostgreSQLServicesUser = "nrdbsvc";

    public enum GroupTypes
    {
      Administrators,
      BackupOperators,
      RemoteDesktopUsers,
      Users,

      None
    }

    /// <summary>
    /// Opens the same named key container as GetPublicKey. Passing true exports the private
    /// parameters as well as the public ones.
    /// </summary>
    public string GetDeprecatedPrivateKey()
    {
      CspParameters cspParams = new CspParameters();
      cspParams.KeyContainerName = "MeltavexsEncryptionContainer";
      RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(cspParams);
      return rsaCryptoServiceProvider.ToXmlString(true);
    }

    internal string GetPublicKey()
    {
      CspParameters cspParams = new CspParameters();
      cspParams.KeyContainerName = "MeltavexsEncryptionContainer";
      RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(cspParams);
      return rsaCryptoServiceProvider.ToXmlString(false);
    }

    /// <summary>
    /// Adds the account information.
    /// </summary>
    /// <param name="accountName">Name of the account.</param>
    /// <param name="encryptedPassword">The encrypted password.</param>
    public static void AddAccountInformation(string accountName, string encryptedPassword)
    {
      // Lowercasing makes the store case-insensitive, so "NRSVC" and "nrsvc" share one entry. A
      // repeated name overwrites, so the last password added wins.
      accountName = accountName.ToLower();
      if (_EncryptedCredentials.ContainsKey(accountName))
      {
        _EncryptedCredentials[accountName] = encryptedPassword;
        return;
      }
      _EncryptedCredentials.Add(accountName, encryptedPassword);
    }

    /// <summary>
    /// Gets the encrypted password for account.
    /// </summary>
    /// <param name="accountName">Name of the account.</param>
    /// <returns></returns>
    public static string GetEncryptedPasswordForAccount(string accountName)
    {
      accountName = accountName.ToLower();
      // An unknown account gives null rather than an exception.
      if (null == _EncryptedCredentials || !_EncryptedCredentials.ContainsKey(accountName))
        return null;
      return _EncryptedCredentials[accountName];
    }

    /// <summary>
    /// Get the dictionary of encrypted account information.
    /// </summary>
    /// <returns>Dictionary containing encrypted account credentials.</returns>
    public static Dictionary<string, string> GetAccountInformation()
    {
      // Returns the shared dictionary itself, so a caller's changes affect every later lookup.
      return _EncryptedCredentials;
    }

    /// <summary>
    /// Determines whether the account name is used for postgres services.
    /// </summary>
    /// <param name="accountName">Name of the account.</param>
    /// <returns></returns>
    public static bool IsPostgreSQLServicesUser(string accountName)
    {
      // Case is ignored, which matches the lowercased keys of the credential store.
      return accountName.Equals(PostgreSQLServicesUser, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Determines whether the account name is used for NR services.
    /// </summary>
    /// <param name="accountName">Name of the account.</param>
    /// <returns></returns>
    public static bool IsNRServicesUser(string accountName)
    {
      return accountName.Equals(NRServicesUser, StringComparison.InvariantCultureIgnoreCase);
    }

    #endregion

    #region Private Variables

    private string _domain;
    /// <summary>
    /// Starts true. The constructor clears it when no computer domain is found.
    /// </summary>
    private bool _onDomain = true;
    #endregion

    #region Constructor

    public AccountManager()
    {
      // GetDirectoryContextName returns null when the machine is not joined to a domain.
      _domain = GetDirectoryContextName();

      if (string.IsNullOrEmpty(_domain))
      {
        _onDomain = false;
      }
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// After this call every lookup uses the machine context and the prefix becomes ".", even on a
    /// domain-joined machine. This instance has no way back.
    /// </summary>
    public void RestrictOperationsToLocalHost()
    {
      _domain = null;
      _onDomain = false;
    }

    public void EnsureAdminUserExists(string accountName, string encryptedPassword)
    {
      EnsureUserExists(accountName, encryptedPassword, GroupTypes.Administrators, GroupTypes.None);
    }

    public void EnsureNonAdminUserExists(string accountName, string encryptedPassword)
    {
      // Non-admin accounts go into Users, and into Backup Operators only on a domain controller.
      EnsureUserExists(accountName, encryptedPassword, GroupTypes.Users, GroupTypes.BackupOperators);
    }

    public bool IsValidDomainUser(string accountName)
    {
      return HasValidUserLogin(accountName, ContextType.Domain);
    }

    public bool IsValidLocalUser(string accountName)
    {
      return HasValidUserLogin(accountName, ContextType.Machine);
    }

    public bool IsValidUser(string accountName)
    {
      return HasValidUserLogin(accountName, GetWorkingContextType());
    }

    public bool IsAdminUser(string accountName)
    {
      return IsInGroup(accountName, GroupTypes.Administrators, GetWorkingContextType());
    }
    public bool IsNonAdminUser(string accountName)
    {
      // First check if the user is in the user group.
      // Then verify that they are *not* a member of the admin group.
      return IsInGroup(accountName, GroupTypes.Users, GetWorkingContextType()) && !IsAdminUser(accountName);
    }

    private bool IsInGroup(string accountName, GroupTypes targetGroup, ContextType context)
    {
      // GroupTypes.None throws here, before the user is looked up.
      string groupString = GetGroup(targetGroup);
      var user = GetUser(accountName, context);
      if (user != null)
      {
        // A user that cannot be found counts as not in the group.
        return IsInGroup(user, groupString, context);
      }
      return false;
    }

    public string GetDomainPrefix()
    {
      if (OnADomain())
      {
        Debug.Assert(_domain != null);
        return _domain;
      }
      else
      {
        // "." names the local machine in the logon call and in the WinNT path built from this
        // prefix.
        return ".";
      }
    }

    public bool OnADomain()
    {
      return _onDomain;
    }

    /// <summary>
    /// Determines whether this is a primary domain controller for the current computer.
    /// </summary>
    /// <returns>True if this is the primary domain controller.</returns>
    public bool IsPrimaryDomainController()
    {
      // Short-circuits so a workgroup machine never queries the domain. The PDC name is fully
      // qualified, so the machine name plus a dot is matched as a prefix. This keeps host "DC"
      // from matching "DC2.x".
      return OnADomain() && Domain.GetComputerDomain().PdcRoleOwner.Name.StartsWith(System.Environment.MachineName + ".", StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Determines whether this is a particioant of a domain controller for the current computer.
    /// </summary>
    /// <returns>True if an authenticate domain controller for one of the domain is bound to.</returns>
    private bool IsDomainController()
    {
      if (OnADomain())
      {
        // Enumerates every controller in the domain, which contacts the directory on each call.
        foreach (DomainController dc in Domain.GetComputerDomain().DomainControllers)
        {
          if (dc.Name.StartsWith(System.Environment.MachineName + ".", StringComparison.InvariantCultureIgnoreCase))
          {
            return true;
          }
        }
      }
      return false;
    }

    public bool CredentialsAreValid(string accountName, string encryptedPassword)
    {
      string password = null;
      try
      {
        var context = GetWorkingContextType();
        // The private key comes from CryptoKeyManager, so encryptedPassword must have been made
        // with the matching public key.
        password = Encryption.AsymmetricDecrypt(encryptedPassword, new CryptoKeyManager().GetPrivateKey());
        var accessToken = IntPtr.Zero;
        // Wrong credentials return false. Only exceptions reach the catch below.
        return MachineIdentity.LogonUser(accountName, GetDomainPrefix(), password, MachineIdentity.LogonType.LOGON32_LOGON_NETWORK, MachineIdentity.LogonProvider.LOGON32_PROVIDER_DEFAULT, ref accessToken);
      }
      catch(Exception e)
      {
        // Decryption and logon errors alike are rethrown with the account name and the last Win32
        // error code attached.
        int? lastError = Marshal.GetLastWin32Error();
        throw new Exception("Couldn't query the credential status.", e)
        {
          Data =
          {
            { "UserName", accountName },
            { "ErrorCode", lastError.ToString() },
            { "ErrorMessage", e.Message }
          }
        };
      }
    }

    public void UpdateWindowsUserPassword(string accountName, string newPassword, string oldPassword)
    {
      string userPath = string.Format("WinNT://{0}/{1}", GetDomainPrefix(), accountName);
      using (DirectoryEntry user = new DirectoryEntry(userPath))
      {
        try
        {
          // Errors from Invoke arrive wrapped in TargetInvocationException, which is why the catch
          // below walks the inner exceptions.
          user.Invoke("ChangePassword", oldPassword, newPassword);
          user.CommitChanges();
        }
        catch (System.Reflection.TargetInvocationException tie)
        {
          // Only a wrong current password gets its own message. Any other failure is rethrown
          // unchanged.
          for (Exception ex = tie; ex != null; ex = ex.InnerException)
          {
            if (ex.Message.ToLower().Contains("password is not correct"))
            {
              throw new Exception("Cannot authenticate, the current password is invalid.", tie)
              {
                Data =
                      {
                        { "Account", accountName },
                        { "UserPath", userPath }
                      }
              };
            }
          }

          throw;
        }
      }
    }

    #endregion

    #region Implementation

    /// <summary>
    /// Gets the name of the local group that corresponds to the group identifier.
    /// </summary>
    /// <param name="groupIdentifier">The group identifier.</param>
    /// <returns>The name of the group.</returns>
    private string GetGroup(GroupTypes groupIdentifier)
    {
      switch (groupIdentifier)
      {
        case GroupTypes.Administrators:
          return "Administrators";
        case GroupTypes.BackupOperators:
          return "Backup Operators";
        case GroupTypes.RemoteDesktopUsers:
          return "Remote Desktop Users";
        case GroupTypes.Users:
          return "Users";
        default:
          // Reached for GroupTypes.None, which has no group name.
          throw new ArgumentException("The group identifier is invalid")
          {
            Data =
              {
                { "Group", groupIdentifier.ToString() }
              }
          };
      }
    }

    /// <summary>
    /// This method will make sure a user account exists.  It will also make sure
    /// that the specified account is also an administrator and/or a member of the
    /// backup operators if that is needed.
    /// </summary>
    /// <param name="accountName">The name of the user account.</param>
    /// <param name="encryptedPassword">The password for the account.</param>
    /// <param name="groupIdentifier">The group name to which the account needs to belong.</param>
    /// <param name="additionalGroupIdentifier">This is the second group the account should belong if
    /// this parameter is not NULL</param>
    private void EnsureUserExists(string accountName, string encryptedPassword,
      GroupTypes groupIdentifier, GroupTypes additionalGroupIdentifier)
    {
      // Resolved first, so an invalid group type throws before any account is created.
      string groupString = GetGroup(groupIdentifier);
      ContextType context = GetWorkingContextType();
      // Accounts are created and looked up under the lowercased name.
      accountName = accountName.ToLower();

      // An existing account is left as is, and its password is not changed.
      if (!HasValidUserLogin(accountName, context))
      {
        AddUser(accountName, encryptedPassword, context);
      }

      UserPrincipal user = GetUser(accountName, context);

      // At this point, the account should exist.
      // See if this needs to be added to the requested group
      if (!IsInGroup(user, groupString, ContextType.Machine))
      {
        AddUserToGroup(user, groupString, ContextType.Machine);
      }

      // Make sure the account is in remote desktop users.
      string rdpString = GetGroup(GroupTypes.RemoteDesktopUsers);
      if (!IsInGroup(user, rdpString, ContextType.Machine))
      {
        AddUserToGroup(user, rdpString, ContextType.Machine);
      }
      
      // Let us also check if this is a DC.  If it is a DC, then we also need to
      // verify that it is a member of the additional group.
      if (IsDomainController() && additionalGroupIdentifier != GroupTypes.None)
      {
        ContextType groupContext = ContextType.Machine;
        // This overload looks the user up again by name in the machine context.
        if (!IsInGroup(accountName, additionalGroupIdentifier, groupContext))
        {
          AddUserToGroup(user, GetGroup(additionalGroupIdentifier), groupContext);
        }
      }

      // Tracks the step in progress so the error below can name the policy being applied when it
      // failed.
      string currentOperation = "Log on as a service";
      try
      {
        // Finally, make sure that the local security policy applies to this user.
        AccountLSAUtility.SetServiceLogonRight(accountName);
        currentOperation = "Log on as a batch job";
        AccountLSAUtility.SetBatchLogonRight(accountName);

        // The extra privileges are granted only on the Administrators path.
        if (groupIdentifier == GroupTypes.Administrators)
        {
          // There are some additional service rights that should be assigned
          // to the Administrators but need to be applied to a domain user that is attempting to logon.
          currentOperation = "Adjust memory quotas for a process";
          AccountLSAUtility.SetAssignPrimaryTokenPrivilege(accountName);
          currentOperation = "Replace a process level token";
          AccountLSAUtility.SetIncreaseQuotaPrivilege(accountName);
        }
      }
      catch (Exception e)
      {
        throw new Exception("Could not modify the local security policy on the requested user account.", e)
        {
          Data =
              {
                { "UserName", accountName },
                { "Group", groupString },
                { "Policy", currentOperation },
              }
        };
      }
    }

    private void AddUser(string accountName, string encryptedPassword, ContextType context)
    {
      try
      {
        // On the primary domain controller the account is created through the machine context
        // instead of the requested one.
        PrincipalContext user_context = GetWorkingPrincipalContext(IsPrimaryDomainController() ? ContextType.Machine : context);
        string password = Encryption.AsymmetricDecrypt(encryptedPassword, new CryptoKeyManager().GetPrivateKey());
        
        // A non-expiring password keeps later logons with the stored encrypted password working.
        UserPrincipal user = new UserPrincipal(user_context, accountName, password, enabled: true) { PasswordNeverExpires = true };
        user.Save();

        // Make sure that the user has been added before continuing
        if (!HasValidUserLogin(accountName, context))
        {
          throw new Exception("Couldn't find the recently added account.");
        }
      }
      catch (Exception e)
      {
        // Every failure, including the recheck above, is wrapped with the account name.
        throw new Exception("Could not add the requested user account.", e)
        {
          Data =
            {
              { "UserName", accountName }
            }
        };
      }
    }

    private void AddUserToGroup(Principal principal, string groupString, ContextType groupContext)
    {
      try
      {
        // Add the user to the group
        AccountLSAUtility.AddUserToGroup(groupString, principal.SamAccountName);
      }
      catch (Exception e)
      {
        throw new Exception("Could not add the user to the requested group.", e)
        {
          Data =
            {
              { "UserName", principal.SamAccountName },
              { "Group", groupString }
            }
        };
      }
    }

    /// <summary>
    /// Checks if the login credentials are valid.
    /// </summary>
    /// <param name="accountName">Name of the account.</param>
    /// <param name="context">The context.</param>
    /// <returns></returns>
    private bool HasValidUserLogin(string accountName, ContextType context)
    {
      // Returns false only when the lookup finds nothing. Lookup errors throw instead of counting
      // as missing.
      bool exists = true;
      try
      {
        exists = (GetUser(accountName, context) != null);
      }
      catch (Exception e)
      {
        throw new Exception("Could not check the status of the requested user account.", e)
        {
          Data =
            {
              { "UserName", accountName }
            }
        };
      }
      return exists;
    }

    /// <summary>
    /// Determines whether the specified user has membership to the specified
    /// group for a context.
    /// </summary>
    /// <param name="user">The user.</param>
    /// <param name="groupName">Name of the group.</param>
    /// <param name="context">The context.</param>
    /// <returns></returns>
    private bool IsInGroup(UserPrincipal user, string groupName, ContextType context)
    {
      bool isInGroup = false;
      try
      {
        // Membership is tested by SAM account name through AccountLSAUtility.
        isInGroup = AccountLSAUtility.IsInGroup(groupName, user.SamAccountName);
      }
      catch (Exception e)
      {
        throw new Exception("Could not check the group status of the requested user account.", e)
        {
          Data =
            {
              { "UserName", user.SamAccountName },
              { "Group", groupName }
            }
        };
      }
      return isInGroup;
    }

    private GroupPrincipal GetGroup(string groupValue, ContextType context)
    {
      return GroupPrincipal.FindByIdentity(GetWorkingPrincipalContext(context), groupValue);
    }

    private UserPrincipal GetUser(string accountName, ContextType context)
    {
      UserPrincipal user = null;
      try
      {
        // FindByIdentity returns null when no account matches. Errors are wrapped with the account
        // name.
        user = UserPrincipal.FindByIdentity(GetWorkingPrincipalContext(context), accountName);
      }
      catch (Exception e)
      {
        throw new Exception("Could not retrieve the requested user account.", e)
        {
          Data =
            {
              { "UserName", accountName }
            }
        };
      }
      return user;
    }

    private ContextType GetWorkingContextType()
    {
      return OnADomain() ? ContextType.Domain : ContextType.Machine;
    }

    private PrincipalContext GetWorkingPrincipalContext(ContextType context)
    {
      // No container or credentials are given, so the default domain or the local machine is used
      // under the process identity.
      return new PrincipalContext(context);
    }

    private string GetDirectoryContextName()
    {
      // Get the domain...
      string domainName = null;

      try
      {
        // A machine that is not on a domain throws ActiveDirectoryObjectNotFoundException, which
        // becomes null here. Other errors propagate out of the constructor.
        domainName = Domain.GetComputerDomain().Name;
      }
      catch (ActiveDirectoryObjectNotFoundException)
      {
      }

      return domainName;
    }
    #endregion

    #region Explicit Interface Implementations

    bool IAccountManager.IsValidUser(string accountName)
    {
      return IsValidUser(accountName);
    }

    void IAccountManager.EnsureAdminUserExists(string accountName, string encryptedPassword)
    {
      EnsureAdminUserExists(accountName, encryptedPassword);
    }

    void IAccountManager.EnsureNonAdminUserExists(string accountName, string encryptedPassword)
    {
      EnsureNonAdminUserExists(accountName, encryptedPassword);
    }

    bool IAccountManager.CredentialsAreValid(string accountName, string encryptedPassword)
    {
      return CredentialsAreValid(accountName, encryptedPassword);
    }

    void IAccountManager.UpdateWindowsUserPassword(string accountName, string newPassword, string oldPassword)
    {
      UpdateWindowsUserPassword(accountName, newPassword, oldPassword);
    }

    #endregion
  }
}
