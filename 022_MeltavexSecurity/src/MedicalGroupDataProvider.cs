/*
 * Reads and maintains medical groups, their links to facilities, patient groups and users, and
 * their per-product privileges. Each call opens its own short-lived Entity Framework context,
 * read-only for queries and writable for changes, so calls share no state except the static
 * Current instance. Reads project entity rows into Info objects. Writes go through
 * stored-procedure methods on the context, which the synchronous members run by blocking on
 * GetAwaiter().GetResult(). Group deletion and membership changes first look up the rows involved
 * and silently skip the change when they are missing, then write an audit entry once the change
 * has run. Create and save share CreateOrSaveMedicalGroup, and privilege checks walk the user's
 * medical groups and their privilege lists.
 */
using Microsoft.EntityFrameworkCore;
using Meltavex.Data;
using Meltavex.HealthInformation.Data;
using Meltavex.Instrumentation;
using Meltavex.Instrumentation.Extensions;
using Meltavex.Security.Data.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Meltavex.Security {
	/// <summary>
	/// Concrete implementation of IMedicalGroupData, IMedicalGroupMembership.
	/// </summary>
	public class MedicalGroupDataProvider
		: IMedicalGroupDataInternal {
		/// <summary>
		/// Default instance of IMedicalGroupData.
		/// </summary>
		public static IMedicalGroupData Current = new MedicalGroupDataProvider();

		/// <summary>
		/// Don't allow instantiation from outside.
		/// </summary>
		internal MedicalGroupDataProvider() {
		}

		#region IMedicalGroupData

		/// <summary>
		/// Applies the current user's medical-group restriction only when
		/// UserDataProvider.ShouldFilterByCurrentUserMedicalGroups says so;
		/// ForceGetAllMedicalGroups and GetAllMedicalGroupsUnrestricted skip the restriction
		/// entirely.
		/// </summary>
		MedicalGroupInfo[] IMedicalGroupData.GetAllMedicalGroups() {
			return this.GetFilteredMedicalGroups(UserDataProvider.ShouldFilterByCurrentUserMedicalGroups());
		}

		MedicalGroupInfo[] IMedicalGroupData.ForceGetAllMedicalGroups() {
			return this.GetFilteredMedicalGroups(false);
		}

		/// <summary>
		/// Builds one query over MedicalGroups and, when filtering, narrows it to groups linked to
		/// the active session user in UsersInMedicalGroups; a user with no links gets an empty
		/// array, not null.
		/// </summary>
		private MedicalGroupInfo[] GetFilteredMedicalGroups(bool filterByMedicalGroupRestrictions) {
			Instrumentation.Logging.Default.Verbose("Reading medical groups.");
			using (var dc = new InternalSecurityReadOnlyContext()) {
				IQueryable<MedicalGroupEntity> medicalGroups = dc.MedicalGroups;
				if (filterByMedicalGroupRestrictions) {
					// The membership subquery stays an IQueryable, so the join below is composed
					// into the same database query rather than loading the IDs first.
					IQueryable<int> mgs = dc.UsersInMedicalGroups.Where(umg => umg.UserID == AuthenticationSessionProvider.Current.GetActiveUsersID()).Select(umg => umg.MedicalGroupID);
					// The inner join keeps only groups whose ID appears in the user's links; for
					// example, a user linked to groups 2 and 9 yields just groups 2 and 9.
					medicalGroups = medicalGroups.Join(mgs, mg => mg.MedicalGroupID, cmg => cmg, (mg, cmg) => mg);
				}
				// TenantFilter is not projected here, so list results leave it at its default;
				// GetMedicalGroup is the read that fills it.
				return medicalGroups
					.Select(mg => new MedicalGroupInfo {
						Description = mg.Description,
						MedicalGroupID = mg.MedicalGroupID,
						MedicalGroupName = mg.MedicalGroupName
					}).ToArray();
			}
		}

		MedicalGroupInfo IMedicalGroupData.GetMedicalGroup(int medicalGroupID) {
			return this.ProcessGetMedicalGroup(medicalGroupID);
		}

		/// <summary>
		/// Shared by GetMedicalGroup and SaveMedicalGroup; an unknown ID returns null, while
		/// SingleOrDefault throws if more than one row carries the ID.
		/// </summary>
		private MedicalGroupInfo ProcessGetMedicalGroup(int medicalGroupID) {
			Instrumentation.Logging.Default.Verbose("Reading medical group by ID.", medicalGroupID);
			using (var dc = new InternalSecurityReadOnlyContext()) {
				var mg = dc.MedicalGroups.SingleOrDefault(m => m.MedicalGroupID == medicalGroupID);
				if (mg == null) {
					return null;
				} else {
					return new MedicalGroupInfo {
						Description = mg.Description,
						MedicalGroupID = mg.MedicalGroupID,
						MedicalGroupName = mg.MedicalGroupName,
						TenantFilter = mg.TenantFilter,
					};
				}
			}
		}

		/// <summary>
		/// Runs no validation of its own, and the audit entry reads the caller's object after
		/// CreateOrSaveMedicalGroup has run, so a blank Description has already been set to null on
		/// it by then.
		/// </summary>
		MedicalGroupInfo IMedicalGroupData.CreateMedicalGroup(MedicalGroup medicalGroup) {
			var mg = this.CreateOrSaveMedicalGroup(medicalGroup);

			var lcMg = new LoggingContext.MedicalGroupContext {
				MedicalGroupName = medicalGroup.MedicalGroupName,
				Description = medicalGroup.Description,
				TenantFilter = medicalGroup.TenantFilter
			};
			Instrumentation.Logging.Default.Audit("Created MedicalGroup", "", AuthenticationSessionProvider.Current.GetActiveUsersName(), lcMg);

			return mg;
		}

		MedicalGroupInfo IMedicalGroupData.SaveMedicalGroup(MedicalGroup medicalGroup) {

			// Both checks run before any database access, so a missing name or a non-positive ID
			// such as 0 fails fast with ArgumentException; together with the lookup below, this
			// method only updates existing groups and never creates one.
			if (string.IsNullOrWhiteSpace(medicalGroup.MedicalGroupName)) {
				throw new ArgumentException($"MedicalGroupName is Required");
			}
			if (medicalGroup.MedicalGroupID <= 0) {
				throw new ArgumentException($"MedicalGroupID is Required");
			}

			// This default result echoes the caller's values and is returned as is when nothing
			// differs from the stored row, in which case no write and no audit happen.
			var resultingMedicalGroup = new MedicalGroupInfo {
				Description = medicalGroup.Description,
				MedicalGroupID = medicalGroup.MedicalGroupID,
				MedicalGroupName = medicalGroup.MedicalGroupName,
				TenantFilter = medicalGroup.TenantFilter
			};

			// The stored copy serves as the existence check and supplies the old values for both
			// the comparison and the audit entry.
			var originalMedicalGroup = ProcessGetMedicalGroup(medicalGroup.MedicalGroupID);
			if (originalMedicalGroup == null) {
				throw new ArgumentException($"MedicalGroupID {medicalGroup.MedicalGroupID} was not found");
			}

			// If there are values that were changed then update medical group
			if (originalMedicalGroup.MedicalGroupID != medicalGroup.MedicalGroupID ||
				DidStringsChange(originalMedicalGroup.Description, medicalGroup.Description) ||
				DidStringsChange(originalMedicalGroup.MedicalGroupName, medicalGroup.MedicalGroupName) ||
				DidStringsChange(originalMedicalGroup.TenantFilter, medicalGroup.TenantFilter)) {
				// The written row is read back, so the audit entry and the return value show what
				// was stored, including a blank Description stored as null.
				resultingMedicalGroup = this.CreateOrSaveMedicalGroup(medicalGroup);
				// Each new value is paired with its old value, and the IDs are formatted as
				// strings.
				var lcMg = new Instrumentation.Logging.Context {
					{ LoggingContextNames.MedicalGroupID, resultingMedicalGroup.MedicalGroupID.ToString() },
					{ LoggingContextNames.MedicalGroupName, resultingMedicalGroup.MedicalGroupName },
					{ LoggingContextNames.Description, resultingMedicalGroup.Description },
					{ LoggingContextNames.TenantFilter, resultingMedicalGroup.TenantFilter },
					{ LoggingContextNames.OldMedicalGroupID, originalMedicalGroup.MedicalGroupID.ToString() },
					{ LoggingContextNames.OldMedicalGroupName, originalMedicalGroup.MedicalGroupName },
					{ LoggingContextNames.OldDescription, originalMedicalGroup.Description },
					{ LoggingContextNames.OldTenantFilter, originalMedicalGroup.TenantFilter }
				};

				Instrumentation.Logging.Default.Audit("Saved MedicalGroup", "",
					AuthenticationSessionProvider.Current.GetActiveUsersName(), lcMg);
			}

			return resultingMedicalGroup;
		}

		/// <summary>
		/// Treats null, empty and whitespace-only strings as the same blank value. It returns true
		/// when exactly one side is blank and false when both are blank; otherwise it compares the
		/// strings exactly, case-sensitive. Examples: (null, " ") gives false, (null, "A") gives
		/// true, ("A", "a") gives true, ("A", "A") gives false.
		/// </summary>
		private bool DidStringsChange(string compare1, string compare2) {
			if ((string.IsNullOrWhiteSpace(compare1) && string.IsNullOrWhiteSpace(compare2) == false) == false) {
				if ((string.IsNullOrWhiteSpace(compare1) == false && string.IsNullOrWhiteSpace(compare2)) == false) {
					return (compare1 != compare2) && (string.IsNullOrWhiteSpace(compare1) == false) && (string.IsNullOrWhiteSpace(compare2) == false);
				}
			}
			return true;
		}

		/// <summary>
		/// Reading the group first makes an unknown ID a silent no-op and keeps its name available
		/// for the audit entry after the stored procedure removes the row.
		/// </summary>
		void IMedicalGroupData.DeleteMedicalGroup(int medicalGroupID) {
			using (var dc = new InternalSecurityContext()) {
				var mg = dc.MedicalGroups.SingleOrDefault(g => g.MedicalGroupID == medicalGroupID);
				if (mg != null) {
					dc.MedicalGroupsDeleteAsync(medicalGroupID).GetAwaiter().GetResult();

					var lcMg = new LoggingContext.MedicalGroupContext();
					lcMg.MedicalGroupName = mg.MedicalGroupName;
					Instrumentation.Logging.Default.Audit("Deleted MedicalGroup", "",
						AuthenticationSessionProvider.Current.GetActiveUsersName(),
						lcMg);
				}
			}
		}

		#endregion //IMedicalGroupData

		#region IMedicalGroupDataInternal

		/// <summary>
		/// Gives internal callers the same unfiltered list as ForceGetAllMedicalGroups.
		/// </summary>
		MedicalGroupInfo[] IMedicalGroupDataInternal.GetAllMedicalGroupsUnrestricted() {
			return this.GetFilteredMedicalGroups(false);
		}

		#endregion //IMedicalGroupDataInternal

		#region IMedicalGroupMembership

		/// <summary>
		/// Both the group and the facility must exist; if either is missing, the call returns
		/// without writing or auditing, and no error reaches the caller.
		/// </summary>
		void IMedicalGroupMembership.AddFacilityToMedicalGroup(int medicalGroupID, int facilityID) {
			Instrumentation.Logging.Default.Verbose("Adding facility to medical group.", facilityID, medicalGroupID);
			using (var dc = new InternalSecurityContext()) {
				var mg = dc.MedicalGroups.SingleOrDefault(g => g.MedicalGroupID == medicalGroupID);
				if (mg != null) {
					var u = dc.Facilities.SingleOrDefault(f => f.FacilityID == facilityID);
					if (u != null) {
						// The stored procedure takes the facility ID first, the reverse of this
						// method's parameter order.
						dc.MedicalGroupsAddFacilityAsync(facilityID, medicalGroupID).GetAwaiter().GetResult();
						var lcFac = new LoggingContext.FacilityContext();
						lcFac.FacilityName = u.Name;
						var lcMg = new LoggingContext.MedicalGroupContext();
						lcMg.MedicalGroupName = mg.MedicalGroupName;
						// The audit entry records names read before the change rather than the raw
						// IDs.
						Instrumentation.Logging.Default.Audit("Added Facility to MedicalGroup", lcFac, lcMg);
					}
				}
			}
		}

		/// <summary>
		/// Uses the same existence checks as AddFacilityToMedicalGroup, so a missing group or
		/// facility is ignored silently.
		/// </summary>
		void IMedicalGroupMembership.RemoveFacilityFromMedicalGroup(int medicalGroupID, int facilityID) {
			Instrumentation.Logging.Default.Verbose("Removing facility from medical group.", facilityID, medicalGroupID);
			using (var dc = new InternalSecurityContext()) {
				var mg = dc.MedicalGroups.SingleOrDefault(g => g.MedicalGroupID == medicalGroupID);
				if (mg != null) {
					var u = dc.Facilities.SingleOrDefault(f => f.FacilityID == facilityID);
					if (u != null) {
						// Facility ID goes first here too, matching the add procedure's order.
						dc.MedicalGroupsRemoveFacilityAsync(facilityID, medicalGroupID).GetAwaiter().GetResult();
						var lcFac = new LoggingContext.FacilityContext();
						lcFac.FacilityName = u.Name;
						var lcMg = new LoggingContext.MedicalGroupContext();
						lcMg.MedicalGroupName = mg.MedicalGroupName;
						Instrumentation.Logging.Default.Audit("Removed Facility from MedicalGroup", lcFac, lcMg);
					}
				}
			}
		}

		/// <summary>
		/// Requires both the medical group and the patient group to exist; otherwise nothing is
		/// written or audited.
		/// </summary>
		void IMedicalGroupMembership.AddPatientGroupToMedicalGroup(int medicalGroupID, int patientGroupID) {
			Instrumentation.Logging.Default.Verbose("Adding patient group to medical group.", patientGroupID, medicalGroupID);
			using (var dc = new InternalSecurityContext()) {
				var mg = dc.MedicalGroups.SingleOrDefault(g => g.MedicalGroupID == medicalGroupID);
				if (mg != null) {
					var pg = dc.PatientGroups.SingleOrDefault(g => g.PatientGroupID == patientGroupID);
					if (pg != null) {
						// The patient group ID is passed before the medical group ID.
						dc.MedicalGroupsAddPatientGroupAsync(patientGroupID, medicalGroupID).GetAwaiter().GetResult();
						var lcPat = new LoggingContext.PatientContext();
						lcPat.PatientGroup = pg.Name;
						var lcMg = new LoggingContext.MedicalGroupContext();
						lcMg.MedicalGroupName = mg.MedicalGroupName;
						Instrumentation.Logging.Default.Audit("Added PatientGroup to MedicalGroup", lcPat, lcMg);
					}
				}
			}
		}

		/// <summary>
		/// A missing medical group or patient group makes this a silent no-op, as in the add
		/// method.
		/// </summary>
		void IMedicalGroupMembership.RemovePatientGroupFromMedicalGroup(int medicalGroupID, int patientGroupID) {
			Instrumentation.Logging.Default.Verbose("Removing patient group from medical group.", patientGroupID, medicalGroupID);
			using (var dc = new InternalSecurityContext()) {
				var mg = dc.MedicalGroups.SingleOrDefault(g => g.MedicalGroupID == medicalGroupID);
				if (mg != null) {
					var pg = dc.PatientGroups.SingleOrDefault(g => g.PatientGroupID == patientGroupID);
					if (pg != null) {
						dc.MedicalGroupsRemovePatientGroupAsync(patientGroupID, medicalGroupID).GetAwaiter().GetResult();
						var lcPat = new LoggingContext.PatientContext();
						lcPat.PatientGroup = pg.Name;
						var lcMg = new LoggingContext.MedicalGroupContext();
						lcMg.MedicalGroupName = mg.MedicalGroupName;
						Instrumentation.Logging.Default.Audit("Removed PatientGroup from MedicalGroup", lcPat, lcMg);
					}
				}
			}
		}

		/// <summary>
		/// Blocks the calling thread on the shared async implementation; its awaits use
		/// ConfigureAwait(false), so they do not need the caller's synchronization context to
		/// complete.
		/// </summary>
		void IMedicalGroupMembership.AddUserToMedicalGroup(int medicalGroupID, int userID) {
			AddUserToMedicalGroupAsync(medicalGroupID, userID).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		async Task IMedicalGroupMembership.AddUserToMedicalGroupAsync(int medicalGroupID, int userID) {
			await AddUserToMedicalGroupAsync(medicalGroupID, userID).ConfigureAwait(false);
		}

		/// <summary>
		/// An existing link for the pair makes the call a no-op, so adding the same user twice
		/// writes one row and one audit entry.
		/// </summary>
		private static async Task AddUserToMedicalGroupAsync(int medicalGroupID, int userID) {
			using (var dc = new InternalSecurityContext()) {
				var group = await dc.UsersInMedicalGroups
					.SingleOrDefaultAsync(g => g.MedicalGroupID == medicalGroupID &&
								 g.UserID == userID)
					.ConfigureAwait(false);
				if (group == null) {
					// The user ID is passed before the group ID.
					await dc.MedicalGroupsAddUserAsync(userID, medicalGroupID).ConfigureAwait(false);
					// These reads run after the add call only to name the user and group in the
					// audit entry, and SingleAsync throws if either row is absent.
					var user = await dc.Users.SingleAsync(u => u.UserID == userID).ConfigureAwait(false);
					var mg = await dc.MedicalGroups.SingleAsync(g => g.MedicalGroupID == medicalGroupID).ConfigureAwait(false);
					var lcUser = new LoggingContext.MedicalGroupContext {
						MedicalGroupName = mg.MedicalGroupName,
						Username = user.UserName
					};
					Instrumentation.Logging.Default.Audit("Added User to MedicalGroup", lcUser);
				}
			}
		}

		/// <summary>
		/// Only an existing link is removed; Single then requires the user and group rows to exist
		/// so the audit entry can name them.
		/// </summary>
		void IMedicalGroupMembership.RemoveUserFromMedicalGroup(int medicalGroupID, int userID) {
			using (var dc = new InternalSecurityContext()) {
				var group = dc.UsersInMedicalGroups.SingleOrDefault(g => g.MedicalGroupID == medicalGroupID &&
								 g.UserID == userID);
				if (group != null) {
					dc.MedicalGroupsRemoveUserAsync(userID, medicalGroupID).GetAwaiter().GetResult();

					var user = dc.Users.Single(u => u.UserID == userID);
					var mg = dc.MedicalGroups.Single(g => g.MedicalGroupID == medicalGroupID);
					var lcUser = new LoggingContext.MedicalGroupContext {
						MedicalGroupName = mg.MedicalGroupName,
						Username = user.UserName
					};
					Instrumentation.Logging.Default.Audit("Removed User from MedicalGroup", lcUser);
				}
			}
		}

		/// <summary>
		/// Returns only users holding a Memberships row for the current user's authorizing product,
		/// so group members without one for that product are left out.
		/// </summary>
		UserInfo[] IMedicalGroupMembership.GetUsers(int medicalGroupID) {
			Instrumentation.Logging.Default.Verbose("Reading users by medical group.", medicalGroupID, 0);
			int productID = AuthenticationProvider.Current.GetCurrentUser().AuthorizingProductID;
			using (var dc = new InternalSecurityReadOnlyContext()) {
				// The member IDs are loaded into memory first, then sent back as a Contains list
				// in the second query.
				List<int> userIDs = dc.UsersInMedicalGroups.Where(u => u.MedicalGroupID == medicalGroupID).Select(u => u.UserID).ToList();
				// The join yields one result per membership row that matches the product and the
				// ID list.
				var users = dc.Users
					.Join(dc.Memberships, u => u.UserID, mu => mu.UserID, (u, mu) => new { u = u, mu = mu })
					.Where(h => h.mu.ProductID == productID && userIDs.Contains(h.u.UserID))
					.Select(h => new UserInfo {
						AccountIsLocked = h.u.AccountIsLocked,
						AllowAutoLogin = h.u.AllowAutoLogin,
						Anonymous = h.u.Anonymous,
						CreatedOnDate = h.u.CreatedOnDate,
						Domain = h.u.Domain,
						Email = h.u.Email,
						FirstName = h.u.FirstName,
						HomePhone = h.u.HomePhone,
						IsVisible = h.u.IsVisible,
						LastLoginDate = h.u.LastLoginDate,
						LastName = h.u.LastName,
						LastPasswordChangedDate = h.u.LastPasswordChangedDate,
						NonHumanAccount = h.u.NonHumanAccount,
						PasswordRequiresChange = h.u.PasswordRequiresChange,
						UseADAuthentication = h.u.UseADAuthentication,
						UserID = h.u.UserID,
						UserName = h.u.UserName,
						WorkPhone = h.u.WorkPhone
					});
				return users.ToArray();
			}
		}

		/// <summary>
		/// FacilityMedicalGroups already carries the facility columns, so each row maps straight to
		/// FacilityInfo; an unknown group ID gives an empty array.
		/// </summary>
		FacilityInfo[] IMedicalGroupMembership.GetFacilities(int medicalGroupID) {
			Instrumentation.Logging.Default.Verbose("Reading facilities by medical group.", medicalGroupID);
			using (var dc = new InternalSecurityReadOnlyContext()) {
				return dc.FacilityMedicalGroups.Where(m => m.MedicalGroupID == medicalGroupID).Select(m => new FacilityInfo {
					Address1 = m.Address1,
					Address2 = m.Address2,
					City = m.City,
					ContactName = m.ContactName,
					DefaultPatientGroupID = m.DefaultPatientGroupID,
					Description = m.Description,
					Email = m.Email,
					FacilityID = m.FacilityID,
					Fax = m.Fax,
					IsDefault = m.IsDefault,
					ModifiedTime = m.ModifiedTime,
					Name = m.Name,
					Phone = m.Phone,
					State = m.State,
					WebAddress = m.WebAddress,
					Zip = m.Zip
				}).ToArray();
			}
		}

		/// <summary>
		/// Takes two round trips, first for the patient group IDs linked to the group, then for the
		/// matching PatientGroups rows; a group with no links gives an empty array.
		/// </summary>
		PatientGroupInfo[] IMedicalGroupMembership.GetPatientGroups(int medicalGroupID) {
			Instrumentation.Logging.Default.Verbose("Getting patient groups by medical group.", medicalGroupID);
			using (var dc = new InternalSecurityReadOnlyContext()) {
				var patientGroups = dc.MedicalGroupPatientGroups
					.Where(m => m.MedicalGroupID == medicalGroupID).Select(m => m.PatientGroupID).ToArray();
				return dc.PatientGroups.Where(p => patientGroups.Contains(p.PatientGroupID))
					.Select(pg => new PatientGroupInfo {
						PatientGroupID = pg.PatientGroupID,
						Name = pg.Name,
						Description = pg.Description,
						IsDefault = pg.IsDefault
					}).ToArray();
			}
		}

		#endregion //IMedicalGroupMembership

		#region IMedicalGroupPrivileges

		/// <summary>
		/// Scopes the read to ProductDataProvider.ProductID rather than to anything the caller
		/// passes, and converts each returned row with ToMedicalGroupPrivilegeInfo.
		/// </summary>
		MedicalGroupPrivilegeInfo[] IMedicalGroupPrivileges.GetMedicalGroupPrivileges(int groupID) {
			int productID = ProductDataProvider.ProductID;
			Instrumentation.Logging.Default.Verbose("Reading privileges for medical group.", groupID, productID);
			using (var dc = new InternalSecurityReadOnlyContext()) {
				return dc
					.MedicalGroupPrivilegesSelectAsync(null, groupID, productID, null).GetAwaiter().GetResult()
					.Select(r => r.ToMedicalGroupPrivilegeInfo())
					.ToArray();
			}
		}

		/// <summary>
		/// Unlike the other privilege methods, this one takes the product from the privilege
		/// itself.
		/// </summary>
		MedicalGroupPrivilegeInfo IMedicalGroupPrivileges.SaveMedicalGroupPrivilege(MedicalGroupPrivilege privilege) {
			Instrumentation.Logging.Default.Verbose("Updating privilege for medical group.", privilege.ID, privilege.MedicalGroupID, privilege.ProductID, privilege.Name, privilege.Value);
			using (var dc = new InternalSecurityContext()) {
				// The insert-or-update returns the row's ID, which selects the stored row so the
				// returned info reflects what was saved.
				long medicalGroupPrivilegeID = dc.MedicalGroupPrivilegesInsertOrUpdateAsync(privilege.ID, privilege.MedicalGroupID, privilege.ProductID, privilege.Name, privilege.Value).GetAwaiter().GetResult();
				var result = dc
					.MedicalGroupPrivilegesSelectAsync(medicalGroupPrivilegeID, privilege.MedicalGroupID, privilege.ProductID, privilege.Name).GetAwaiter().GetResult()
					.SingleOrDefault();
				return result.ToMedicalGroupPrivilegeInfo();
			}
		}

		/// <summary>
		/// Passes the privilege ID together with the current product ID.
		/// </summary>
		void IMedicalGroupPrivileges.DeleteMedicalGroupPrivilege(long privilegeID) {
			int productID = ProductDataProvider.ProductID;
			Instrumentation.Logging.Default.Verbose("Deleting a privilege for medical group.", privilegeID, productID);
			using (var dc = new InternalSecurityContext()) {
				dc.MedicalGroupPrivilegesDeleteAsync(privilegeID, null, productID, null).GetAwaiter().GetResult();
			}
		}

		/// <summary>
		/// Passes the group ID together with the current product ID, leaving the other two
		/// arguments null.
		/// </summary>
		void IMedicalGroupPrivileges.DeleteMedicalGroupPrivileges(int groupID) {
			int productID = ProductDataProvider.ProductID;
			Instrumentation.Logging.Default.Verbose("Deleting privileges for medical group.", groupID, productID);
			using (var dc = new InternalSecurityContext()) {
				dc.MedicalGroupPrivilegesDeleteAsync(null, groupID, productID, null).GetAwaiter().GetResult();
			}
		}

		/// <summary>
		/// Resolves the current user's ID and defers to the two-argument overload.
		/// </summary>
		bool IMedicalGroupPrivileges.HasPrivilege(MedicalGroupPrivileges privilege) {
			int userID = AuthenticationProvider.Current.GetCurrentUser().UserID;
			return ((IMedicalGroupPrivileges)this).HasPrivilege(privilege, userID);
		}

		/// <summary>
		/// Grants when any of the user's medical groups holds a privilege whose Name matches the
		/// enum member's name and whose Value is true; a user with no groups gets false. Example:
		/// for groups 3 and 7 with the privilege true only in 7, group 3's list is read and
		/// skipped, then group 7's matches and the method returns true. Each group checked costs
		/// one privilege query.
		/// </summary>
		bool IMedicalGroupPrivileges.HasPrivilege(MedicalGroupPrivileges privilege, int userID) {
			var medicalGroups = ((IUserMedicalGroups)UserDataProvider.Current).GetMedicalGroups(userID);
			foreach (var mg in medicalGroups) {
				var privileges = ((IMedicalGroupPrivileges)this).GetMedicalGroupPrivileges(mg.MedicalGroupID);
				foreach (var p in privileges) {
					// String Equals here is case-sensitive, and only an explicit true Value grants
					// the privilege.
					if (p.Name.Equals(privilege.ToString()) && p.Value == true) {
						return true;
					}
				}
			}
			return false;
		}

		#endregion //IMedicalGroupPrivileges

		/// <summary>
		/// Sets a blank Description to null on the caller's object before the write, so blank and
		/// missing descriptions are stored alike.
		/// </summary>
		private MedicalGroupInfo CreateOrSaveMedicalGroup(MedicalGroup mg) {
			// The medical service seems to be sending us back empty descriptions
			// as strings not a real null.
			if (string.IsNullOrWhiteSpace(mg.Description)) {
				mg.Description = null;
			}
			Instrumentation.Logging.Default.Verbose("Saving medical group.", mg.MedicalGroupID, mg.MedicalGroupName, mg.Description, mg.TenantFilter);
			using (var dc = new InternalSecurityContext()) {
				// The stored procedure receives the caller's ID, name, description and tenant
				// filter.
				dc.MedicalGroupsInsertOrUpdate2Async(mg.MedicalGroupID, mg.MedicalGroupName, mg.Description, mg.TenantFilter).GetAwaiter().GetResult();
				// Reads the group back by name rather than by ID, so Single throws unless exactly
				// one stored group has that name.
				return dc.MedicalGroups.Where(m => m.MedicalGroupName == mg.MedicalGroupName)
					.Select(m => new MedicalGroupInfo() {
						Description = m.Description,
						MedicalGroupID = m.MedicalGroupID,
						MedicalGroupName = m.MedicalGroupName,
						TenantFilter = m.TenantFilter
					}).Single();
			}
		}
	}
}
