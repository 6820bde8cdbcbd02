/*
 * Converts between security model objects and their entity or data classes, with one pair of
 * extension methods per type. Each Update copies a model's values onto an existing target and
 * returns without effect when that target is null. Each To… method builds a new model from an
 * entity and returns null for a null entity. Update never checks its source, so a null source
 * throws NullReferenceException on the first property read. Most pairs copy the same fields in
 * both directions, but a few skip fields, rename them or narrow a numeric type.
 */
using System;
using System.Linq;
using Npgsql;
using Meltavex.Configuration;
using Meltavex.Instrumentation;
using Meltavex.Security;
using Meltavex.Security.Data;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.Exceptions;
using Meltavex.Security.Server;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;

namespace Meltavex.HealthInformation.Data {
    public static class SecurityExtensions {
        /// <summary>
        /// Copies every ActiveSession value, including SessionID and RootSessionID, so the entity
        /// takes on the identity of the source session. Expiration is assigned to ExpirationUtc
        /// unchanged, and no time conversion happens here.
        /// </summary>
        public static void Update(this Security.ActiveSessionEntity target, Security.ActiveSession source) {
            if (target == null) {
                return;
            }
            target.IsLimitedUse = source.IsLimitedUse;
            target.AuthenticationMethodID = source.AuthenticationMethodID;
            target.CreatedOnDate = source.CreatedOnDate;
            target.ExpirationUtc = source.Expiration;
            target.IPAddress = source.IPAddress;
            target.LastActivity = source.LastActivity;
            target.ProductID = source.ProductID;
            target.RootSessionID = source.RootSessionID;
            target.SessionID = source.SessionID;
            target.UserID = source.UserID;
            target.SessionScope = source.SessionScope;
            target.LimitedUseID = source.LimitedUseID;
        }

        /// <summary>
        /// Builds a new ActiveSession that holds the same twelve values as the entity, with
        /// ExpirationUtc read back into Expiration. Later assignments to the returned object do not
        /// change the entity's own properties until Update is called with it.
        /// </summary>
        public static Security.ActiveSession ToActiveSession(this Security.ActiveSessionEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.ActiveSession {
                IsLimitedUse = source.IsLimitedUse,
                AuthenticationMethodID = source.AuthenticationMethodID,
                CreatedOnDate = source.CreatedOnDate,
                Expiration = source.ExpirationUtc,
                IPAddress = source.IPAddress,
                LastActivity = source.LastActivity,
                ProductID = source.ProductID,
                RootSessionID = source.RootSessionID,
                SessionID = source.SessionID,
                UserID = source.UserID,
                SessionScope = source.SessionScope,
                LimitedUseID = source.LimitedUseID
            };
        }

        /// <summary>
        /// This overload leaves the target's SessionID and RootSessionID untouched. A limited info
        /// object therefore refreshes the other ten fields without changing which session the
        /// entity identifies.
        /// </summary>
        public static void Update(this Security.ActiveSessionEntity target, Security.LimitedActiveSessionInfo source) {
            if (target == null) {
                return;
            }
            target.IsLimitedUse = source.IsLimitedUse;
            target.AuthenticationMethodID = source.AuthenticationMethodID;
            target.CreatedOnDate = source.CreatedOnDate;
            target.ExpirationUtc = source.Expiration;
            target.IPAddress = source.IPAddress;
            target.LastActivity = source.LastActivity;
            target.ProductID = source.ProductID;
            target.UserID = source.UserID;
            target.SessionScope = source.SessionScope;
            target.LimitedUseID = source.LimitedUseID;
        }

        /// <summary>
        /// The entity's SessionID and RootSessionID are not read, so the returned info exposes
        /// nothing of them. Every other field matches the ActiveSession mapping above.
        /// </summary>
        public static Security.LimitedActiveSessionInfo ToLimitedActiveSessionInfo(this Security.ActiveSessionEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.LimitedActiveSessionInfo {
                IsLimitedUse = source.IsLimitedUse,
                AuthenticationMethodID = source.AuthenticationMethodID,
                CreatedOnDate = source.CreatedOnDate,
                Expiration = source.ExpirationUtc,
                IPAddress = source.IPAddress,
                LastActivity = source.LastActivity,
                ProductID = source.ProductID,
                UserID = source.UserID,
                SessionScope = source.SessionScope,
                LimitedUseID = source.LimitedUseID
            };
        }

        /// <summary>
        /// Copies the eight session-info fields one to one. Expiration again lands in ExpirationUtc
        /// without conversion. Unlike the ActiveSession mapping, this one carries UserName and
        /// IsSystem.
        /// </summary>
        public static void Update(this Security.ActiveSessionInfoEntity target, Security.ActiveSessionInfo source) {
            if (target == null) {
                return;
            }
            target.UserID = source.UserID;
            target.UserName = source.UserName;
            target.SessionID = source.SessionID;
            target.ExpirationUtc = source.Expiration;
            target.IsSystem = source.IsSystem;
            target.SessionScope = source.SessionScope;
            target.LimitedUseID = source.LimitedUseID;
            target.IsLimitedUse = source.IsLimitedUse;
        }

        /// <summary>
        /// A null entity yields null rather than an empty object, so a caller must test the result
        /// before reading from it.
        /// </summary>
        public static Security.ActiveSessionInfo ToActiveSessionInfo(this Security.ActiveSessionInfoEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.ActiveSessionInfo {
                UserID = source.UserID,
                UserName = source.UserName,
                SessionID = source.SessionID,
                Expiration = source.ExpirationUtc,
                IsSystem = source.IsSystem,
                SessionScope = source.SessionScope,
                LimitedUseID = source.LimitedUseID,
                IsLimitedUse = source.IsLimitedUse
            };
        }

        /// <summary>
        /// Sessions is assigned directly. The reverse conversion narrows Sessions back to int and
        /// guards its range, so a count written here must fit in int for ToActiveSessionLicensing
        /// to read it back.
        /// </summary>
        public static void Update(this Security.ActiveSessionLicensingEntity target, Security.ActiveSessionLicensing source) {
            if (target == null) {
                return;
            }
            target.UserID = source.UserID;
            target.IPAddress = source.IPAddress;
            target.ProductID = source.ProductID;
            target.Sessions = source.Sessions;
        }

        public static Security.ActiveSessionLicensing ToActiveSessionLicensing(this Security.ActiveSessionLicensingEntity source) {
            if (source == null) {
                return null;
            }
            // Fields are set one at a time instead of with an initializer, so the range check on
            // Sessions can run between assignments.
            var result = new Security.ActiveSessionLicensing();
            result.UserID = source.UserID;
            result.IPAddress = source.IPAddress;
            result.ProductID = source.ProductID;
            // Guards the narrowing cast below. A count of 2147483648 throws InvalidCastException
            // instead of wrapping, while a count of 5 passes and becomes 5. A null Sessions
            // compares false here and is not caught by this check.
            if (source.Sessions > int.MaxValue) {
                throw new InvalidCastException();
            }
            // The null-forgiving operator only silences the compiler. If Sessions is null, reading
            // .Value throws InvalidOperationException, so an entity with no session count cannot
            // be converted.
            result.Sessions = (int)source.Sessions!.Value;
            return result;
        }

        /// <summary>
        /// Only SessionID and Permission are mapped. Nothing here checks that the session exists or
        /// that the permission is unique for it.
        /// </summary>
        public static void Update(this Security.ActiveSessionPermissionEntity target, Security.ActiveSessionPermission source) {
            if (target == null) {
                return;
            }
            target.SessionID = source.SessionID;
            target.Permission = source.Permission;
        }

        /// <summary>
        /// Returns a new pair with the entity's SessionID and Permission. A null entity gives null.
        /// </summary>
        public static Security.ActiveSessionPermission ToActiveSessionPermission(this Security.ActiveSessionPermissionEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.ActiveSessionPermission {
                SessionID = source.SessionID,
                Permission = source.Permission
            };
        }

        /// <summary>
        /// MedicalGroupName is copied alongside MedicalGroupID, and nothing here keeps the name
        /// consistent with the ID. Both are stored exactly as the source holds them.
        /// </summary>
        public static void Update(this Security.DepartmentEntity target, Security.Department source) {
            if (target == null) {
                return;
            }
            target.DepartmentID = source.DepartmentID;
            target.DepartmentName = source.DepartmentName;
            target.Description = source.Description;
            target.MedicalGroupID = source.MedicalGroupID;
            target.MedicalGroupName = source.MedicalGroupName;
            target.Enabled = source.Enabled;
        }

        /// <summary>
        /// Builds a new Department from the entity's six fields, with Enabled passed through as
        /// stored.
        /// </summary>
        public static Security.Department ToDepartment(this Security.DepartmentEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.Department {
                DepartmentID = source.DepartmentID,
                DepartmentName = source.DepartmentName,
                Description = source.Description,
                MedicalGroupID = source.MedicalGroupID,
                MedicalGroupName = source.MedicalGroupName,
                Enabled = source.Enabled
            };
        }

        /// <summary>
        /// Copies all twenty facility fields. Each image and its format field are assigned
        /// independently, so a caller replacing an image must also set the matching format.
        /// ModifiedTime comes from the source and is not stamped here.
        /// </summary>
        public static void Update(this Security.FacilityEntity target, Security.Facility source) {
            if (target == null) {
                return;
            }
            target.FacilityID = source.FacilityID;
            target.Name = source.Name;
            target.Description = source.Description;
            target.DefaultPatientGroupID = source.DefaultPatientGroupID;
            target.ContactName = source.ContactName;
            target.Address1 = source.Address1;
            target.Address2 = source.Address2;
            target.City = source.City;
            target.State = source.State;
            target.Zip = source.Zip;
            target.Phone = source.Phone;
            target.Fax = source.Fax;
            target.Email = source.Email;
            target.WebAddress = source.WebAddress;
            target.LargeImage = source.LargeImage;
            target.LargeImageFormat = source.LargeImageFormat;
            target.SmallImage = source.SmallImage;
            target.SmallImageFormat = source.SmallImageFormat;
            target.ModifiedTime = source.ModifiedTime;
            target.IsDefault = source.IsDefault;
        }

        /// <summary>
        /// Returns a new Facility with the same twenty values. ModifiedTime reflects whatever the
        /// entity last had written, not the time of this call.
        /// </summary>
        public static Security.Facility ToFacility(this Security.FacilityEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.Facility {
                FacilityID = source.FacilityID,
                Name = source.Name,
                Description = source.Description,
                DefaultPatientGroupID = source.DefaultPatientGroupID,
                ContactName = source.ContactName,
                Address1 = source.Address1,
                Address2 = source.Address2,
                City = source.City,
                State = source.State,
                Zip = source.Zip,
                Phone = source.Phone,
                Fax = source.Fax,
                Email = source.Email,
                WebAddress = source.WebAddress,
                LargeImage = source.LargeImage,
                LargeImageFormat = source.LargeImageFormat,
                SmallImage = source.SmallImage,
                SmallImageFormat = source.SmallImageFormat,
                ModifiedTime = source.ModifiedTime,
                IsDefault = source.IsDefault
            };
        }

        /// <summary>
        /// Same field set as the Facility mapping plus Alias. FacilityID is copied as well, so the
        /// alias entity records the facility ID the source gives it.
        /// </summary>
        public static void Update(this Security.FacilityAliasEntity target, Security.FacilityAlias source) {
            if (target == null) {
                return;
            }
            target.FacilityID = source.FacilityID;
            target.Alias = source.Alias;
            target.Name = source.Name;
            target.Description = source.Description;
            target.DefaultPatientGroupID = source.DefaultPatientGroupID;
            target.ContactName = source.ContactName;
            target.Address1 = source.Address1;
            target.Address2 = source.Address2;
            target.City = source.City;
            target.State = source.State;
            target.Zip = source.Zip;
            target.Phone = source.Phone;
            target.Fax = source.Fax;
            target.Email = source.Email;
            target.WebAddress = source.WebAddress;
            target.LargeImage = source.LargeImage;
            target.LargeImageFormat = source.LargeImageFormat;
            target.SmallImage = source.SmallImage;
            target.SmallImageFormat = source.SmallImageFormat;
            target.ModifiedTime = source.ModifiedTime;
            target.IsDefault = source.IsDefault;
        }

        /// <summary>
        /// Builds a new FacilityAlias carrying Alias, FacilityID and the same descriptive, contact,
        /// image and flag fields as ToFacility.
        /// </summary>
        public static Security.FacilityAlias ToFacilityAlias(this Security.FacilityAliasEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.FacilityAlias {
                FacilityID = source.FacilityID,
                Alias = source.Alias,
                Name = source.Name,
                Description = source.Description,
                DefaultPatientGroupID = source.DefaultPatientGroupID,
                ContactName = source.ContactName,
                Address1 = source.Address1,
                Address2 = source.Address2,
                City = source.City,
                State = source.State,
                Zip = source.Zip,
                Phone = source.Phone,
                Fax = source.Fax,
                Email = source.Email,
                WebAddress = source.WebAddress,
                LargeImage = source.LargeImage,
                LargeImageFormat = source.LargeImageFormat,
                SmallImage = source.SmallImage,
                SmallImageFormat = source.SmallImageFormat,
                ModifiedTime = source.ModifiedTime,
                IsDefault = source.IsDefault
            };
        }

        /// <summary>
        /// Primary and secondary server address and port are copied as four separate fields with no
        /// validation, so an empty secondary address or a port of zero passes through. ID and
        /// ModifiedTimeUTC are also taken from the source instead of being generated.
        /// </summary>
        public static void Update(this LdapDirectoryEntity target, LdapDirectoryInfo source) {
            if (target == null) {
                return;
            }
            target.ID = source.ID;
            target.ServerAddress = source.ServerAddress;
            target.ServerPort = source.ServerPort;
            target.SecondaryServerAddress = source.SecondaryServerAddress;
            target.SecondaryServerPort = source.SecondaryServerPort;
            target.UserDN = source.UserDN;
            target.UserBaseSearchDN = source.UserBaseSearchDN;
            target.BaseSearchDN = source.BaseSearchDN;
            target.DisplayName = source.DisplayName;
            target.AuthenticationType = source.AuthenticationType;
            target.ModifiedTimeUTC = source.ModifiedTimeUTC;
            target.GroupObjectClasses = source.GroupObjectClasses;
            target.GroupUidAttribute = source.GroupUidAttribute;
            target.GroupScope = source.GroupScope;
            target.UserSecurityId = source.UserSecurityId;
            target.UserAccountNameAttribute = source.UserAccountNameAttribute;
            target.UserDistinguishedNameAttribute = source.UserDistinguishedNameAttribute;
            target.UserNameAttribute = source.UserNameAttribute;
            target.UserGroupMembershipAttribute = source.UserGroupMembershipAttribute;
            target.UserEmailAttribute = source.UserEmailAttribute;
            target.UserBusinessphoneAttribute = source.UserBusinessphoneAttribute;
            target.UserScope = source.UserScope;
            target.UseSsl = source.UseSsl;
        }

        /// <summary>
        /// Returns a new LdapDirectoryInfo with all twenty-three settings, including UseSsl and
        /// AuthenticationType, exactly as stored on the entity.
        /// </summary>
        public static LdapDirectoryInfo ToLdapDirectoryInfo(this LdapDirectoryEntity source) {
            if (source == null) {
                return null;
            }
            return new LdapDirectoryInfo {
                ID = source.ID,
                ServerAddress = source.ServerAddress,
                ServerPort = source.ServerPort,
                SecondaryServerAddress = source.SecondaryServerAddress,
                SecondaryServerPort = source.SecondaryServerPort,
                UserDN = source.UserDN,
                UserBaseSearchDN = source.UserBaseSearchDN,
                BaseSearchDN = source.BaseSearchDN,
                DisplayName = source.DisplayName,
                AuthenticationType = source.AuthenticationType,
                ModifiedTimeUTC = source.ModifiedTimeUTC,
                GroupObjectClasses = source.GroupObjectClasses,
                GroupUidAttribute = source.GroupUidAttribute,
                GroupScope = source.GroupScope,
                UserSecurityId = source.UserSecurityId,
                UserAccountNameAttribute = source.UserAccountNameAttribute,
                UserDistinguishedNameAttribute = source.UserDistinguishedNameAttribute,
                UserNameAttribute = source.UserNameAttribute,
                UserGroupMembershipAttribute = source.UserGroupMembershipAttribute,
                UserEmailAttribute = source.UserEmailAttribute,
                UserBusinessphoneAttribute = source.UserBusinessphoneAttribute,
                UserScope = source.UserScope,
                UseSsl = source.UseSsl
            };
        }

        /// <summary>
        /// ParameterUid is not written, so the target keeps its existing value, although
        /// ToLimitedUseToken reads it back out. Several names differ only in casing, for example ID
        /// to Id and CreatedUTC to CreatedUtc.
        /// </summary>
        public static void Update(this LimitedUseTokenEntity target, LimitedUseToken source) {
            if (target == null) {
                return;
            }
            target.Id = source.ID;
            target.Key = source.Key;
            target.Parameters = source.Parameters;
            target.RequiredResponse = source.RequiredResponse;
            target.ResponseCaseInsensitive = source.ResponseCaseInsensitive;
            target.RequiredResponseAttempts = source.RequiredResponseAttempts;
            target.LockoutUtc = source.LockoutUtc;
            target.LockoutAttemptThreshold = source.LockoutAttemptThreshold;
            target.ExpirationUtc = source.ExpirationUtc;
            target.ProductId = source.ProductId;
            target.AuditAs = source.AuditAs;
            target.TotalUses = source.TotalUses;
            target.MaximumUses = source.MaximumUses;
            target.CreatedUtc = source.CreatedUTC;
            target.UpdatedUtc = source.UpdatedUTC;
        }

        /// <summary>
        /// The token is returned as stored. Nothing here compares TotalUses with MaximumUses,
        /// checks ExpirationUtc or LockoutUtc, or counts attempts, so those rules are up to the
        /// caller.
        /// </summary>
        public static LimitedUseToken ToLimitedUseToken(this LimitedUseTokenEntity source) {
            if (source == null) {
                return null;
            }
            return new LimitedUseToken {
                ID = source.Id,
                Key = source.Key,
                ParameterUID = source.ParameterUid,
                Parameters = source.Parameters,
                RequiredResponse = source.RequiredResponse,
                ResponseCaseInsensitive = source.ResponseCaseInsensitive,
                RequiredResponseAttempts = source.RequiredResponseAttempts,
                LockoutUtc = source.LockoutUtc,
                LockoutAttemptThreshold = source.LockoutAttemptThreshold,
                ExpirationUtc = source.ExpirationUtc,
                ProductId = source.ProductId,
                AuditAs = source.AuditAs,
                TotalUses = source.TotalUses,
                MaximumUses = source.MaximumUses,
                CreatedUTC = source.CreatedUtc,
                UpdatedUTC = source.UpdatedUtc
            };
        }

        /// <summary>
        /// TenantFilter is copied unchanged along with the group's ID, name and description.
        /// </summary>
        public static void Update(this Security.MedicalGroupEntity target, Security.MedicalGroup source) {
            if (target == null) {
                return;
            }
            target.MedicalGroupID = source.MedicalGroupID;
            target.MedicalGroupName = source.MedicalGroupName;
            target.Description = source.Description;
            target.TenantFilter = source.TenantFilter;
        }

        /// <summary>
        /// Builds a new MedicalGroup from the entity's four fields. A null entity gives null.
        /// </summary>
        public static Security.MedicalGroup ToMedicalGroup(this Security.MedicalGroupEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.MedicalGroup {
                MedicalGroupID = source.MedicalGroupID,
                MedicalGroupName = source.MedicalGroupName,
                Description = source.Description,
                TenantFilter = source.TenantFilter
            };
        }

        /// <summary>
        /// The explicit cast narrows source.ID to int. In an unchecked context, an integer beyond
        /// int range keeps only its low 32 bits, so 2147483648 becomes -2147483648. In a checked
        /// context, the same value throws OverflowException.
        /// </summary>
        public static void Update(this MedicalGroupPrivilegeData target, MedicalGroupPrivilegeInfo source) {
            if (target == null) {
                return;
            }
            target.ID = (int) source.ID;
            target.MedicalGroupID = source.MedicalGroupID;
            target.ProductID = source.ProductID;
            target.Name = source.Name;
            target.Value = source.Value;
        }

        /// <summary>
        /// Widening the int ID to long loses nothing, so this direction cannot overflow.
        /// </summary>
        public static MedicalGroupPrivilegeInfo ToMedicalGroupPrivilegeInfo(this MedicalGroupPrivilegeData source) {
            if (source == null) {
                return null;
            }
            return new MedicalGroupPrivilegeInfo {
                ID = (long) source.ID,
                MedicalGroupID = source.MedicalGroupID,
                ProductID = source.ProductID,
                Name = source.Name,
                Value = source.Value
            };
        }

        /// <summary>
        /// UserName is stored next to UserID, and the two are copied without any check that they
        /// match. Enabled and AcceptedLicense come straight from the model.
        /// </summary>
        public static void Update(this Security.MembershipEntity target, Security.Membership source) {
            if (target == null) {
                return;
            }
            target.UserID = source.UserID;
            target.UserName = source.UserName;
            target.ProductID = source.ProductID;
            target.Comment = source.Comment;
            target.Enabled = source.Enabled;
            target.AcceptedLicense = source.AcceptedLicense;
        }

        /// <summary>
        /// Returns a new Membership with the entity's six fields.
        /// </summary>
        public static Security.Membership ToMembership(this Security.MembershipEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.Membership {
                UserID = source.UserID,
                UserName = source.UserName,
                ProductID = source.ProductID,
                Comment = source.Comment,
                Enabled = source.Enabled,
                AcceptedLicense = source.AcceptedLicense
            };
        }

        /// <summary>
        /// Setting IsDefault affects only this entity. No other patient group's flag is read or
        /// cleared here.
        /// </summary>
        public static void Update(this Security.PatientGroupEntity target, Security.PatientGroup source) {
            if (target == null) {
                return;
            }
            target.PatientGroupID = source.PatientGroupID;
            target.Name = source.Name;
            target.Description = source.Description;
            target.IsDefault = source.IsDefault;
        }

        /// <summary>
        /// Builds a new PatientGroup from the entity's four fields.
        /// </summary>
        public static Security.PatientGroup ToPatientGroup(this Security.PatientGroupEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.PatientGroup {
                PatientGroupID = source.PatientGroupID,
                Name = source.Name,
                Description = source.Description,
                IsDefault = source.IsDefault
            };
        }

        /// <summary>
        /// Both PropertyValuesString and PropertyValuesBinary are copied, so a property can carry
        /// either form or both. LastUpdatedDate comes from the source rather than being stamped at
        /// update time.
        /// </summary>
        public static void Update(this ProfileData target, ProfileInfo source) {
            if (target == null) {
                return;
            }
            target.UserID = source.UserID;
            target.ProductID = source.ProductID;
            target.PropertyName = source.PropertyName;
            target.PropertyValuesString = source.PropertyValuesString;
            target.PropertyValuesBinary = source.PropertyValuesBinary;
            target.LastUpdatedDate = source.LastUpdatedDate;
        }

        /// <summary>
        /// Returns a new ProfileInfo holding both value forms and the stored LastUpdatedDate.
        /// </summary>
        public static ProfileInfo ToProfileInfo(this ProfileData source) {
            if (source == null) {
                return null;
            }
            return new ProfileInfo {
                UserID = source.UserID,
                ProductID = source.ProductID,
                PropertyName = source.PropertyName,
                PropertyValuesString = source.PropertyValuesString,
                PropertyValuesBinary = source.PropertyValuesBinary,
                LastUpdatedDate = source.LastUpdatedDate
            };
        }

        /// <summary>
        /// ActiveServer and ShortName are copied with no checks, alongside the product's ID, name
        /// and description.
        /// </summary>
        public static void Update(this Security.ProductEntity target, Security.Product source) {
            if (target == null) {
                return;
            }
            target.ProductID = source.ProductID;
            target.ProductName = source.ProductName;
            target.Description = source.Description;
            target.ActiveServer = source.ActiveServer;
            target.ShortName = source.ShortName;
        }

        /// <summary>
        /// Builds a new Product from the entity's five fields.
        /// </summary>
        public static Security.Product ToProduct(this Security.ProductEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.Product {
                ProductID = source.ProductID,
                ProductName = source.ProductName,
                Description = source.Description,
                ActiveServer = source.ActiveServer,
                ShortName = source.ShortName
            };
        }

        /// <summary>
        /// Maps just RoleID and Permission. Together they are the whole content of the entity, so
        /// Update can re-point it to another role.
        /// </summary>
        public static void Update(this Security.RevokedPermissionEntity target, Security.RevokedPermission source) {
            if (target == null) {
                return;
            }
            target.RoleID = source.RoleID;
            target.Permission = source.Permission;
        }

        /// <summary>
        /// Returns a new RevokedPermission with the entity's RoleID and Permission.
        /// </summary>
        public static Security.RevokedPermission ToRevokedPermission(this Security.RevokedPermissionEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.RevokedPermission {
                RoleID = source.RoleID,
                Permission = source.Permission
            };
        }

        /// <summary>
        /// ProductID is copied with the role, so an Update can move the entity to another product's
        /// ID.
        /// </summary>
        public static void Update(this Security.RoleEntity target, Security.Role source) {
            if (target == null) {
                return;
            }
            target.RoleID = source.RoleID;
            target.RoleName = source.RoleName;
            target.Description = source.Description;
            target.ProductID = source.ProductID;
        }

        /// <summary>
        /// Builds a new Role from the entity's four fields.
        /// </summary>
        public static Security.Role ToRole(this Security.RoleEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.Role {
                RoleID = source.RoleID,
                RoleName = source.RoleName,
                Description = source.Description,
                ProductID = source.ProductID
            };
        }

        /// <summary>
        /// RoleName is carried next to RoleID, and nothing here checks that the two agree.
        /// </summary>
        public static void Update(this Security.RoleGroupEntity target, Security.RoleGroup source) {
            if (target == null) {
                return;
            }
            target.GroupName = source.GroupName;
            target.RoleID = source.RoleID;
            target.RoleName = source.RoleName;
            target.ProductID = source.ProductID;
        }

        /// <summary>
        /// Returns a new RoleGroup with GroupName, RoleID, RoleName and ProductID as stored.
        /// </summary>
        public static Security.RoleGroup ToRoleGroup(this Security.RoleGroupEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.RoleGroup {
                GroupName = source.GroupName,
                RoleID = source.RoleID,
                RoleName = source.RoleName,
                ProductID = source.ProductID
            };
        }

        /// <summary>
        /// ProductName and ShortName are copied beside ProductID, and ReportDate and SessionCount
        /// are copied as given. No counting or aggregation happens in this mapping.
        /// </summary>
        public static void Update(this Security.RoleLicenseStatEntity target, Security.RoleLicenseStat source) {
            if (target == null) {
                return;
            }
            target.RoleID = source.RoleID;
            target.RoleName = source.RoleName;
            target.ProductID = source.ProductID;
            target.ReportDate = source.ReportDate;
            target.SessionCount = source.SessionCount;
            target.ProductName = source.ProductName;
            target.ShortName = source.ShortName;
        }

        /// <summary>
        /// Builds a new RoleLicenseStat from the entity's seven fields.
        /// </summary>
        public static Security.RoleLicenseStat ToRoleLicenseStat(this Security.RoleLicenseStatEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.RoleLicenseStat {
                RoleID = source.RoleID,
                RoleName = source.RoleName,
                ProductID = source.ProductID,
                ReportDate = source.ReportDate,
                SessionCount = source.SessionCount,
                ProductName = source.ProductName,
                ShortName = source.ShortName
            };
        }

        /// <summary>
        /// SessionTimeout is copied with no range check, so a zero or negative value reaches the
        /// entity unchanged.
        /// </summary>
        public static void Update(this Security.RoleOptionEntity target, Security.RoleOption source) {
            if (target == null) {
                return;
            }
            target.RoleID = source.RoleID;
            target.SessionTimeout = source.SessionTimeout;
        }

        /// <summary>
        /// Returns a new RoleOption with the stored RoleID and SessionTimeout.
        /// </summary>
        public static Security.RoleOption ToRoleOption(this Security.RoleOptionEntity source) {
            if (source == null) {
                return null;
            }
            return new Security.RoleOption {
                RoleID = source.RoleID,
                SessionTimeout = source.SessionTimeout
            };
        }

        /// <summary>
        /// ID and ModifiedTimeUTC are taken from the source, so this mapping neither generates an
        /// ID nor stamps a modification time.
        /// </summary>
        public static void Update(this RoleToLdapMapEntity target, RoleToLdapMapInfo source) {
            if (target == null) {
                return;
            }
            target.ID = source.ID;
            target.RoleID = source.RoleID;
            target.ObjectGuid = source.ObjectGuid;
            target.LdapDirectoryID = source.LdapDirectoryID;
            target.ModifiedTimeUTC = source.ModifiedTimeUTC;
        }

        /// <summary>
        /// Builds a new RoleToLdapMapInfo with the entity's ID, RoleID, ObjectGuid, LdapDirectoryID
        /// and ModifiedTimeUTC.
        /// </summary>
        public static RoleToLdapMapInfo ToRoleToLdapMapInfo(this RoleToLdapMapEntity source) {
            if (source == null) {
                return null;
            }
            return new RoleToLdapMapInfo {
                ID = source.ID,
                RoleID = source.RoleID,
                ObjectGuid = source.ObjectGuid,
                LdapDirectoryID = source.LdapDirectoryID,
                ModifiedTimeUTC = source.ModifiedTimeUTC
            };
        }

        /// <summary>
        /// The entity spells its members Id, MedicalGroupId, LdapDirectoryId and ModifiedTimeUtc,
        /// while the info type uses ID and UTC casing. The values themselves pass across unchanged.
        /// </summary>
        public static void Update(this MedicalGroupToLdapMapEntity target, MedicalGroupToLdapMapInfo source) {
            if (target == null) {
                return;
            }
            target.Id = source.ID;
            target.MedicalGroupId = source.MedicalGroupID;
            target.ObjectGuid = source.ObjectGuid;
            target.LdapDirectoryId = source.LdapDirectoryID;
            target.ModifiedTimeUtc = source.ModifiedTimeUTC;
        }

        /// <summary>
        /// Returns a new MedicalGroupToLdapMapInfo, turning the entity's Id-cased members back into
        /// the info type's ID-cased ones.
        /// </summary>
        public static MedicalGroupToLdapMapInfo ToMedicalGroupToLdapMapInfo(this MedicalGroupToLdapMapEntity source) {
            if (source == null) {
                return null;
            }
            return new MedicalGroupToLdapMapInfo {
                ID = source.Id,
                MedicalGroupID = source.MedicalGroupId,
                ObjectGuid = source.ObjectGuid,
                LdapDirectoryID = source.LdapDirectoryId,
                ModifiedTimeUTC = source.ModifiedTimeUtc
            };
        }

        /// <summary>
        /// Account state flags such as AccountIsLocked and PasswordRequiresChange, and dates such
        /// as LastLoginDate, are copied straight from the model. An Update made from an outdated
        /// User object therefore overwrites the entity's current values.
        /// </summary>
        public static void Update(this UserEntity target, User source) {
            if (target == null) {
                return;
            }
            target.UserID = source.UserID;
            target.UserName = source.UserName;
            target.Anonymous = source.Anonymous;
            target.FirstName = source.FirstName;
            target.LastName = source.LastName;
            target.HomePhone = source.HomePhone;
            target.WorkPhone = source.WorkPhone;
            target.Domain = source.Domain;
            target.Email = source.Email;
            target.UseADAuthentication = source.UseADAuthentication;
            target.IsVisible = source.IsVisible;
            target.NonHumanAccount = source.NonHumanAccount;
            target.LastLoginDate = source.LastLoginDate;
            target.LastPasswordChangedDate = source.LastPasswordChangedDate;
            target.CreatedOnDate = source.CreatedOnDate;
            target.AccountIsLocked = source.AccountIsLocked;
            target.PasswordRequiresChange = source.PasswordRequiresChange;
            target.AllowAutoLogin = source.AllowAutoLogin;
            target.IsVendor = source.IsVendor;
            target.IsLDAPUser = source.IsLDAPUser;
        }

        /// <summary>
        /// Builds a new User from all twenty entity fields, including IsLDAPUser.
        /// </summary>
        public static User ToUser(this UserEntity source) {
            if (source == null) {
                return null;
            }
            return new User {
                UserID = source.UserID,
                UserName = source.UserName,
                Anonymous = source.Anonymous,
                FirstName = source.FirstName,
                LastName = source.LastName,
                HomePhone = source.HomePhone,
                WorkPhone = source.WorkPhone,
                Domain = source.Domain,
                Email = source.Email,
                UseADAuthentication = source.UseADAuthentication,
                IsVisible = source.IsVisible,
                NonHumanAccount = source.NonHumanAccount,
                LastLoginDate = source.LastLoginDate,
                LastPasswordChangedDate = source.LastPasswordChangedDate,
                CreatedOnDate = source.CreatedOnDate,
                AccountIsLocked = source.AccountIsLocked,
                PasswordRequiresChange = source.PasswordRequiresChange,
                AllowAutoLogin = source.AllowAutoLogin,
                IsVendor = source.IsVendor,
                IsLDAPUser = source.IsLDAPUser
            };
        }

        /// <summary>
        /// Same fields as the User mapping plus Alias, but IsLDAPUser is not part of this mapping
        /// in either direction.
        /// </summary>
        public static void Update(this UserAliasEntity target, UserAlias source) {
            if (target == null) {
                return;
            }
            target.UserID = source.UserID;
            target.UserName = source.UserName;
            target.Alias = source.Alias;
            target.Anonymous = source.Anonymous;
            target.FirstName = source.FirstName;
            target.LastName = source.LastName;
            target.HomePhone = source.HomePhone;
            target.WorkPhone = source.WorkPhone;
            target.Domain = source.Domain;
            target.Email = source.Email;
            target.UseADAuthentication = source.UseADAuthentication;
            target.IsVisible = source.IsVisible;
            target.NonHumanAccount = source.NonHumanAccount;
            target.LastLoginDate = source.LastLoginDate;
            target.LastPasswordChangedDate = source.LastPasswordChangedDate;
            target.CreatedOnDate = source.CreatedOnDate;
            target.AccountIsLocked = source.AccountIsLocked;
            target.PasswordRequiresChange = source.PasswordRequiresChange;
            target.AllowAutoLogin = source.AllowAutoLogin;
            target.IsVendor = source.IsVendor;
        }

        /// <summary>
        /// Returns a new UserAlias with Alias and the nineteen user fields that this mapping
        /// carries.
        /// </summary>
        public static UserAlias ToUserAlias(this UserAliasEntity source) {
            if (source == null) {
                return null;
            }
            return new UserAlias {
                UserID = source.UserID,
                UserName = source.UserName,
                Alias = source.Alias,
                Anonymous = source.Anonymous,
                FirstName = source.FirstName,
                LastName = source.LastName,
                HomePhone = source.HomePhone,
                WorkPhone = source.WorkPhone,
                Domain = source.Domain,
                Email = source.Email,
                UseADAuthentication = source.UseADAuthentication,
                IsVisible = source.IsVisible,
                NonHumanAccount = source.NonHumanAccount,
                LastLoginDate = source.LastLoginDate,
                LastPasswordChangedDate = source.LastPasswordChangedDate,
                CreatedOnDate = source.CreatedOnDate,
                AccountIsLocked = source.AccountIsLocked,
                PasswordRequiresChange = source.PasswordRequiresChange,
                AllowAutoLogin = source.AllowAutoLogin,
                IsVendor = source.IsVendor
            };
        }

    }
}
