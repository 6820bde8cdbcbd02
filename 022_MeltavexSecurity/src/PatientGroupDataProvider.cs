/*
 * Reads and writes patient group records in the internal security database and maps each row onto
 * a PatientGroupInfo; callers use the shared instance in Current. Each method opens its own
 * context and disposes it before returning, so calls share no state. Lookups use the read-only
 * context, while creation, setting the default and description changes use the writable one and
 * block on its async operations. Creations and description changes are written to the audit log
 * under the active user's name. GetPatientGroupsForUser narrows the list to the groups named in
 * the active user's medical group restrictions when those restrictions are switched on.
 */
using System.Collections.Generic;
using System.Linq;
using Meltavex.Instrumentation;
using Log = Meltavex.Instrumentation.Logging;
using Meltavex.Instrumentation.LoggingContext;
using Meltavex.Security.Data.Internal;
using static Meltavex.HealthInformation.Data.SecurityExtensions;

namespace Meltavex.Security
{
  public class PatientGroupDataProvider : IPatientGroupDataInternal
  {
    /// <summary>
    /// Shared instance for callers; because the constructor is internal, code outside the assembly
    /// reaches the provider only through this field.
    /// </summary>
    public static IPatientGroupData Current = new PatientGroupDataProvider();

    internal PatientGroupDataProvider()
    {
    }

    PatientGroupInfo IPatientGroupData.CreatePatientGroup(string name, string description)
    {
      // A blank name is rejected before the database is touched, because the new group is read
      // back by name further down.
      if (string.IsNullOrWhiteSpace(name))
      {
        throw new System.ArgumentException("name must not be null or white space.", nameof(name));
      }

      using var dbContext = new InternalSecurityContext();

      // Called with ID 0, whereas UpdatePatientGroupDescription passes an existing ID; the call's
      // result is not used, so the row is read back by name below.
      dbContext.PatientGroupsInsertOrUpdateAsync(0, name, description).GetAwaiter().GetResult();
      var context = new PatientContext
      {
        PatientGroup = name,
        PatientGroupDescription = description,
      };
      Log.Default.Audit("Created PatientGroup", string.Empty, AuthenticationSessionProvider.Current.GetActiveUsersName(), context);

      // Single throws if no row or more than one row carries this name, so the caller gets exactly
      // one stored group or an exception.
      return dbContext.PatientGroups.Where(pg => pg.Name == name).Select(pg => new PatientGroupInfo()
      {
        PatientGroupID = pg.PatientGroupID,
        Name = pg.Name,
        Description = pg.Description,
        IsDefault = pg.IsDefault
      }).Single();
    }

    PatientGroupInfo[] IPatientGroupData.GetAllPatientGroups()
    {
      Log.Default.Verbose("Getting all patient groups.");
      using var dbContext = new InternalSecurityReadOnlyContext();

      return dbContext.PatientGroups.Select(pg => new PatientGroupInfo()
      {
        PatientGroupID = pg.PatientGroupID,
        Name = pg.Name,
        Description = pg.Description,
        IsDefault = pg.IsDefault
      }).ToArray();
    }

    PatientGroupInfo IPatientGroupData.GetDefaultPatientGroup()
    {
      Log.Default.Verbose("Getting default patient group.");
      using var dbContext = new InternalSecurityReadOnlyContext();

      // FirstOrDefault returns null when no group is flagged as default, and returns whichever row
      // the database yields first if several are flagged.
      return dbContext.PatientGroups.Where(pg => pg.IsDefault == true).Select(pg => new PatientGroupInfo()
      {
        PatientGroupID = pg.PatientGroupID,
        Name = pg.Name,
        Description = pg.Description,
        IsDefault = pg.IsDefault
      }).FirstOrDefault();
    }

    PatientGroupInfo IPatientGroupData.GetPatientGroupByID(int patientGroupID)
    {
      Log.Default.Verbose("Getting patient group by ID.", patientGroupID);
      using var dbContext = new InternalSecurityReadOnlyContext();

      // SingleOrDefault returns null for an unknown ID and throws if the ID matches more than one
      // row.
      return dbContext.PatientGroups.Where(pg => pg.PatientGroupID == patientGroupID).Select(pg => new PatientGroupInfo()
      {
        PatientGroupID = pg.PatientGroupID,
        Name = pg.Name,
        Description = pg.Description,
        IsDefault = pg.IsDefault
      }).SingleOrDefault();
    }

    PatientGroupInfo IPatientGroupData.GetPatientGroupByName(string name)
    {
      Log.Default.Verbose("Getting patient group by name.", name);
      using var dbContext = new InternalSecurityReadOnlyContext();

      // Returns null when no group has this name and throws when more than one does; the name is
      // matched as given, without trimming.
      return dbContext.PatientGroups.Where(pg => pg.Name == name).Select(pg => new PatientGroupInfo()
      {
        PatientGroupID = pg.PatientGroupID,
        Name = pg.Name,
        Description = pg.Description,
        IsDefault = pg.IsDefault
      }).SingleOrDefault();
    }

    PatientGroupInfo[] IPatientGroupData.GetPatientGroupsForUser()
    {
      int userID;
      bool hasActiveUser;
      // Stays null when there is no active user, which later means no filter is applied and every
      // group is returned.
      MedicalGroupRestrictions restrictions = null;

      // Only a call with no security key attached counts as "no active user"; any other failure
      // to get the active user ID is an error.
      try
      {
        userID = AuthenticationSessionProvider.Current.GetActiveUsersID();
        hasActiveUser = true;
      }
      catch (System.Security.SecurityException)
      {
        // Placeholder only; userID is never read when hasActiveUser is false.
        userID = -1;
        hasActiveUser = false;
      }

      if (hasActiveUser)
      {
        Log.Default.Verbose("Getting patient groups for user.", userID);
        try
        {
          restrictions = UserDataProvider.Current.GetMedicalGroupRestrictions(userID);
        }
        catch
        {
          // Any failure while reading the restrictions yields an empty list instead of the
          // unfiltered one.
          return System.Array.Empty<PatientGroupInfo>();
        }
      }

      using var dbContext = new InternalSecurityReadOnlyContext();

      // Starts from every group; the identity Select only gives the query a variable that can be
      // refined below.
      IQueryable<PatientGroupEntity> query = dbContext.PatientGroups.Select(pg => pg);

      if (restrictions != null && restrictions.RestrictPatientGroups)
      {
        // Keeps groups whose Name appears in the user's list; for example, a list naming only
        // North returns just that group, and an empty list with restriction on returns none.
        query = query.Where(pg => restrictions.PatientGroups.Contains(pg.Name));
      }

      return query.Select(pg => new PatientGroupInfo { PatientGroupID = pg.PatientGroupID, Name = pg.Name, Description = pg.Description, IsDefault = pg.IsDefault }).ToArray();
    }

    void IPatientGroupData.SetDefaultPatientGroup(int patientGroupID)
    {
      Log.Default.Verbose("Setting default patient group.", patientGroupID);
      using var dbContext = new InternalSecurityContext();
      // The change is carried out entirely by the database operation; this method neither checks
      // that the ID exists nor writes an audit entry.
      dbContext.PatientGroupsSetDefaultAsync(patientGroupID).GetAwaiter().GetResult();
    }

    void IPatientGroupData.UpdatePatientGroupDescription(int patientGroupID, string description)
    {
      using var dbContext = new InternalSecurityContext();

      // The read uses the writable context so the same context also performs the update that
      // follows.
      var record = dbContext.PatientGroups.Where(pg => pg.PatientGroupID == patientGroupID).FirstOrDefault().ToPatientGroup();
      // The write and the audit entry are skipped when the group is missing, has no name, or
      // already has exactly this description (ordinal comparison), so repeating a call with the
      // same text logs nothing.
      if (record != null && !string.IsNullOrEmpty(record.Name) && record.Description != description)
      {
        // Sends the existing name again, together with the new description, under the same ID.
        dbContext.PatientGroupsInsertOrUpdateAsync(patientGroupID, record.Name, description).GetAwaiter().GetResult();
        Log.Default.Verbose("Updated patient group description.", patientGroupID, description);
        var context = new PatientContext
        {
          PatientGroup = record.Name,
          PatientGroupDescription = description,
        };
        // The previous description is stored in the context next to the new one, so the audit
        // entry records both values.
        context.Add(LoggingContextNames.OldPatientGroup, record.Description);
        Log.Default.Audit("Updated PatientGroup description", string.Empty, AuthenticationSessionProvider.Current.GetActiveUsersName(), context);
      }
    }

    MedicalGroupInfo[] IPatientGroupData.GetMedicalGroups(int patientGroupID)
    {
      Log.Default.Verbose("Finding medical groups related to this patient group.", patientGroupID);
      using var dbContext = new InternalSecurityReadOnlyContext();

      // Two steps: first collect the medical group IDs linked to this patient group, then load
      // those groups; a patient group with no links yields an empty array.
      List<int> medicalGroupIDs = dbContext.MedicalGroupPatientGroups.Where(g => g.PatientGroupID == patientGroupID).Select(g => g.MedicalGroupID).ToList();
      return dbContext.MedicalGroups.Where(g => medicalGroupIDs.Contains(g.MedicalGroupID)).Select(g => new MedicalGroupInfo()
      {
        Description = g.Description,
        MedicalGroupID = g.MedicalGroupID,
        MedicalGroupName = g.MedicalGroupName,
      }).ToArray();
    }
  }
}
