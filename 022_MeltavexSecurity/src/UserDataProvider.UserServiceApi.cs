/*
 * Reads and writes user aliases, role assignments, per-user medical group settings, product
 * membership and user records through Entity Framework Core contexts. Each async method opens its
 * own context and disposes it when the call ends, so nothing is shared between calls except the
 * database. Queries mostly use InternalSecurityReadOnlyContext, while writes use
 * InternalSecurityContext. Results are copied into separate DTO types (UserAlias, RoleInfo,
 * UserInfo, SetMedicalGroupOptionsSettings), so callers never receive the context's entity
 * objects.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Meltavex.Instrumentation;
using Meltavex.Remoting;
using Meltavex.Security.Data.Internal;
using Meltavex.Utilities.Extensions;
using Meltavex.Win32Security;
using LogLevel = Meltavex.Instrumentation.LogLevel;

namespace Meltavex.Security;

public partial class UserDataProvider : IUserDataInternal
{
    #region UserAliases

    /// <inheritdoc />
    public async Task<UserAlias[]> GetUserAliasesReadOnlyAsync()
    {
        await using var ctx = new InternalSecurityReadOnlyContext();

        // The Select is part of the query EF Core sends to the database, so only the four mapped
        // columns are read and no entities are returned.
        return await ctx.UserAliases.Select(useral => new UserAlias
        {
            UserAliasID = useral.UserAliasID,
            UserName = useral.UserName,
            Domain = useral.Domain,
            Alias = useral.Alias
        }).ToArrayAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<UserAlias[]> GetUserAliasesForUserAsync(string userName, string? fullUserName = null, string? domain = null)
    {
        Logging.Default.Verbose("Reading user aliases for user {0}@{1}", userName, domain);

        await using var ctx = new InternalSecurityReadOnlyContext();

        // A row matches on either the short or the full user name, but the domain must be equal.
        // EF Core compares with C# null semantics, so a null domain matches only rows whose Domain
        // is null, not rows in any domain.
        return await ctx.UserAliases.Where(uale => (uale.UserName == userName || uale.UserName == fullUserName) && uale.Domain == domain)
            .Select(uale => new UserAlias
            {
                UserAliasID = uale.UserAliasID,
                UserName = uale.UserName,
                Domain = uale.Domain,
                Alias = uale.Alias
            }).ToArrayAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public IEnumerable<UserAlias> GetUserAliasesForUser(string? userName, string? fullUserName = null, string? domain = null)
    {
        // Blocks the calling thread until the async query finishes. Any exception from the query
        // surfaces wrapped in an AggregateException, as Task.Result does.
        return GetUserAliasesForUserAsync(userName, fullUserName, domain).Result;
    }

    /// <inheritdoc />
    public async Task<UserAlias> AddUserAliasAsync(UserAlias uals)
    {
        // UserAliasID is left unset here. The entity carries its key once the context has added
        // and saved it, which is why the returned DTO is built from the entity after the save.
        var userals = new UserAliasEntity
        {
            UserName = uals.UserName,
            Domain = uals.Domain,
            Alias = uals.Alias
        };

        await using var ctx = new InternalSecurityContext();

        ctx.UserAliases.Add(userals);

        await ctx.SaveChangesAsync().ConfigureAwait(false);

        return new UserAlias
        {
            UserAliasID = userals.UserAliasID,
            UserName = userals.UserName,
            Domain = userals.Domain,
            Alias = userals.Alias
        };
    }

    /// <inheritdoc />
    public async Task DeleteUserAliasesForUserAsync(string? userName, string? fullUserName = null, string? domain = null)
    {
        await using var ctx = new InternalSecurityContext();

        // RemoveRange enumerates the query, loads every matching alias and marks each one deleted.
        // The deletes run at the save, and if nothing matches, the save changes nothing and does
        // not throw.
        ctx.UserAliases.RemoveRange(
            from useral in ctx.UserAliases
            where (useral.UserName == userName || useral.UserName == fullUserName) && useral.Domain == domain
            select useral);

        await ctx.SaveChangesAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteUserAliasAsync(UserAlias uals)
    {
        // Deletion is by key only, so an alias without an ID is rejected before any database work.
        if(uals == null || uals.UserAliasID == Guid.Empty)
            throw new ArgumentNullException("Attempting to delete a user alias but did not pass in a user alias object or the user alias did not have an ID.");

        await using var ctx = new InternalSecurityContext();

        // Throws if more than one row has this ID and returns null if none does. The null case is
        // turned into an error below.
        var useral = await ctx.UserAliases.SingleOrDefaultAsync(ual => ual.UserAliasID == uals.UserAliasID).ConfigureAwait(false);

        if(useral == null)
            throw new InvalidOperationException("Attempting to delete a user alias but could not find the user alias.");

        ctx.UserAliases.Remove(useral);

        await ctx.SaveChangesAsync().ConfigureAwait(false);
    }

    #endregion

    #region UserRoles

    /// <inheritdoc />
    public async Task<RoleInfo[]> GetAssignedRolesInProductForUserAsync(int productID, int userID)
    {
        Logging.Default.Verbose("Reading roles for user.", productID, userID);

        await using var ctx = new InternalSecurityReadOnlyContext();

        // This query is not run here. It is composed into the Roles query below as a subquery and
        // yields role IDs from the user's active sessions in this product.
        var actUserRoleIDs = from asr in ctx.ActiveSessionRoles
            join actses in ctx.ActiveSessions on asr.SessionID equals actses.SessionID
            where actses.ProductID == productID && actses.UserID == userID
            select asr.RoleID;

        // The product filter comes only through the session join; the Roles table's own ProductID
        // is not checked for these rows.
        var activeRoles = await ctx.Roles.Where(r => actUserRoleIDs.Contains(r.RoleID)).Select(r => new RoleInfo
        {
            Description = r.Description,
            ProductID = r.ProductID,
            RoleID = r.RoleID,
            RoleName = r.RoleName
        }).ToArrayAsync().ConfigureAwait(false);

        // The second source is the user's stored role assignments for this product, again composed
        // as a subquery rather than run on its own.
        var writtenRoleIDs = ctx.UsersInRoles.Where(r => r.UserID == userID && r.ProductID == productID).Select(r => r.RoleID);

        var writtenRoles = await ctx.Roles.Where(r => writtenRoleIDs.Contains(r.RoleID))
            .Select(r => new RoleInfo
            {
                Description = r.Description, ProductID = r.ProductID, RoleID = r.RoleID, RoleName = r.RoleName
            })
            .ToArrayAsync().ConfigureAwait(false);

        // Merges session roles and stored roles. Union drops duplicates according to RoleInfo's
        // equality, so whether a role present in both sources appears once depends on that type.
        return activeRoles.Union(writtenRoles).ToArray();
    }

    /// <inheritdoc />
    public async Task DeleteAssignedRolesInProductForUserAsync(int productID, int userID)
    {
        Logging.Default.Verbose("Deleting roles for user.", productID, userID);

        await using var ctx = new InternalSecurityContext();
        // Removes only stored UsersInRoles rows for this user and product. ActiveSessionRoles are
        // untouched, so GetAssignedRolesInProductForUserAsync can still return roles from the
        // user's active sessions afterwards.
        ctx.UsersInRoles.RemoveRange(from r in ctx.UsersInRoles where r.UserID == userID && r.ProductID == productID select r);
        await ctx.SaveChangesAsync().ConfigureAwait(false);
    }

    #endregion

    #region UserMedGroups

    /// <inheritdoc />
    public async Task<SetMedicalGroupOptionsSettings> SetCurrentMedicalGroupSettingsOptionsAsync(int userID, List<MedicalGroupLevel> names)
    {
        await using var ctx = new InternalSecurityContext();

        // Works as an upsert keyed by UserID. The code assumes at most one settings row per user,
        // and SingleOrDefaultAsync throws if there are two.
        var toSave = await ctx.SetMedicalGroupOptions.SingleOrDefaultAsync(s => s.UserID == userID).ConfigureAwait(false);

        if(toSave == null)
        {
            // A missing row is created through the context's CreateProxy and added to the set, so
            // the save inserts it. An existing row is tracked and is updated in place.
            toSave = ctx.CreateProxy<SetMedicalGroupOptionsEntity>();
            toSave.UserID = userID;
            ctx.SetMedicalGroupOptions.Add(toSave);
        }

        // The whole hierarchy list is stored again as one JSON string on every call; nothing is
        // merged with the previous value.
        toSave.GroupHierarchyJson = Serialization.Json.Serialize(names);

        await ctx.SaveChangesAsync().ConfigureAwait(false);

        return new SetMedicalGroupOptionsSettings
        {
            UserID = toSave.UserID,
            GroupHierarchyJson = toSave.GroupHierarchyJson
        };
    }

    /// <inheritdoc />
    public async Task<List<MedicalGroupLevel>?> GetCurrentMedicalGroupSettingsOptionsAsync(int userID)
    {
        await using var ctx = new InternalSecurityReadOnlyContext();

        var setOptions = await ctx.SetMedicalGroupOptions.SingleOrDefaultAsync(s => s.UserID == userID).ConfigureAwait(false);

        // A user with no settings row gets an empty list, not null. The nullable return type
        // allows for whatever the deserializer yields for the stored JSON.
        return setOptions == null ? [] : Serialization.Json.Deserialize<List<MedicalGroupLevel>>(setOptions.GroupHierarchyJson, ignoreDateConversion: true);
    }

    #endregion

    #region UserProducts

    /// <inheritdoc />
    public async Task<int[]> GetProductsForUserAsync(int userID)
    {
        Logging.Default.Verbose("Reading products for user.", userID);

        await using var ctx = new InternalSecurityReadOnlyContext();

        // Products are derived only from stored role assignments, one entry per product after
        // Distinct. A user with no assignments gets an empty array, and session roles are not
        // considered.
        return await ctx.UsersInRoles.Where(r => r.UserID == userID).Select(r => r.ProductID).Distinct().ToArrayAsync().ConfigureAwait(false);
    }

    #endregion

    #region UserService

    /// <inheritdoc />
    public async Task<UserInfo?> ValidateAsync(string securityID)
    {
        // Only null and empty strings are rejected here; a whitespace-only ID goes on to the
        // query.
        if(string.IsNullOrEmpty(securityID))
            throw new ArgumentNullException(nameof(securityID));

        await using var ctx = new InternalSecurityContext();

        // Returns null when no user has this SecurityID and throws InvalidOperationException when
        // more than one does.
        return await ctx.Users.Where(u => u.SecurityID == securityID).Select(u => new UserInfo
        {
            AccountIsLocked = u.AccountIsLocked,
            AllowAutoLogin = u.AllowAutoLogin,
            Anonymous = u.Anonymous,
            CreatedOnDate = u.CreatedOnDate,
            Domain = u.Domain,
            Email = u.Email,
            FirstName = u.FirstName,
            HomePhone = u.HomePhone,
            IsVisible = u.IsVisible,
            LastLoginDate = u.LastLoginDate,
            LastName = u.LastName,
            LastPasswordChangedDate = u.LastPasswordChangedDate,
            NonHumanAccount = u.NonHumanAccount,
            PasswordRequiresChange = u.PasswordRequiresChange,
            UseADAuthentication = u.UseADAuthentication,
            UserID = u.UserID,
            UserName = u.UserName,
            WorkPhone = u.WorkPhone,
            IsVendor = u.IsVendor,
            IsLdapUser = u.IsLDAPUser,
            OID = u.OID,
            AccountType = u.AccountType
        }).SingleOrDefaultAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<UserInfo?> GetUserInfoByUserNameAsync(string userName, string fullUserName, string domain)
    {
        Logging.Default.Verbose("Reading UserID from UserName", userName, domain);

        await using var ctx = new InternalSecurityReadOnlyContext();

        try
        {
            // With a blank domain, only UserName is matched across all domains and fullUserName is
            // ignored. Otherwise, either name may match within the given domain. SingleAsync
            // throws InvalidOperationException for zero or several matches. For example, two users
            // named "jdoe" in different domains with a blank domain gives two matches, so the
            // method returns null.
            var u = string.IsNullOrWhiteSpace(domain) ? await ctx.Users.SingleAsync(u => u.UserName == userName).ConfigureAwait(false) : await ctx.Users.SingleAsync(u => (u.UserName == userName || u.UserName == fullUserName) && u.Domain == domain).ConfigureAwait(false);

            return new UserInfo
            {
                AccountIsLocked = u.AccountIsLocked,
                AllowAutoLogin = u.AllowAutoLogin,
                Anonymous = u.Anonymous,
                CreatedOnDate = u.CreatedOnDate,
                Domain = u.Domain,
                Email = u.Email,
                FirstName = u.FirstName,
                HomePhone = u.HomePhone,
                IsVisible = u.IsVisible,
                LastLoginDate = u.LastLoginDate,
                LastName = u.LastName,
                LastPasswordChangedDate = u.LastPasswordChangedDate,
                NonHumanAccount = u.NonHumanAccount,
                PasswordRequiresChange = u.PasswordRequiresChange,
                UseADAuthentication = u.UseADAuthentication,
                UserID = u.UserID,
                UserName = u.UserName,
                WorkPhone = u.WorkPhone,
                IsVendor = u.IsVendor,
                IsLdapUser = u.IsLDAPUser,
                OID = u.OID,
                AccountType = u.AccountType
            };
        }
        catch(InvalidOperationException)
        {
        }
        // Reached only when the lookup above found no user or more than one.
        return null;
    }

    /// <inheritdoc />
    public async Task<UserInfo?> GetUserInfoByIDAsync(int userID)
    {
        Logging.Default.Verbose("Reading UserID by userInfo.", userID);

        await using var ctx = new InternalSecurityReadOnlyContext();

        // Unlike ValidateAsync, this loads the full user entity and maps it in memory. A missing
        // ID gives null, and a duplicate ID throws.
        var u = await ctx.Users.SingleOrDefaultAsync(u => u.UserID == userID).ConfigureAwait(false);

        return u == null
            ? null
            : new UserInfo
            {
                AccountIsLocked = u.AccountIsLocked,
                AllowAutoLogin = u.AllowAutoLogin,
                Anonymous = u.Anonymous,
                CreatedOnDate = u.CreatedOnDate,
                Domain = u.Domain,
                Email = u.Email,
                FirstName = u.FirstName,
                HomePhone = u.HomePhone,
                IsVisible = u.IsVisible,
                LastLoginDate = u.LastLoginDate,
                LastName = u.LastName,
                LastPasswordChangedDate = u.LastPasswordChangedDate,
                NonHumanAccount = u.NonHumanAccount,
                PasswordRequiresChange = u.PasswordRequiresChange,
                UseADAuthentication = u.UseADAuthentication,
                UserID = u.UserID,
                UserName = u.UserName,
                WorkPhone = u.WorkPhone,
                IsVendor = u.IsVendor,
                IsLdapUser = u.IsLDAPUser,
                OID = u.OID,
                AccountType = u.AccountType
            };
    }

    #endregion
}
