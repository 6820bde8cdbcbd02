/*
 * Reads and writes facility records, user-to-facility assignments and facility aliases, turning
 * database entity rows into FacilityInfo and related objects for callers of IFacilityData. Each
 * call opens its own short-lived context and disposes it before returning: a read-only context for
 * queries, and a writable one for changes. Changes are saved either by tracking entities and
 * calling SaveChanges, or by running context methods whose tasks are awaited synchronously. Most
 * queries build an IQueryable of facility entities and pass it to ProjectToFacilityInfo, which
 * maps each row with ToFacilityInfo and materializes an array while the context is still open.
 * SaveFacility turns blank strings into null, upserts the row, then writes an audit entry listing
 * either the changed fields or the full new record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Meltavex.Security.Data.Internal;
using Meltavex.Instrumentation;

namespace Meltavex.Security
{
  /// <summary>
  /// Concrete provider class for IFacilityData.
  /// </summary>
  public class FacilityDataProvider : IFacilityDataInternal
  {
    /// <summary>
    /// Constructor.  There is no need to construct this manually, just use the
    /// static Current field: FacilityDataProvider.Current.
    /// </summary>
    internal FacilityDataProvider()
    {
    }

    #region IFacilityData
    /// <summary>
    /// Shared instance exposed only through the interface; the class keeps no instance fields, so
    /// every call works from its own context and the active session.
    /// </summary>
    static public IFacilityData Current = new FacilityDataProvider();


    /// <summary>
    /// The identity Select only turns the Facilities set into an IQueryable for
    /// ProjectToFacilityInfo; no rows are filtered.
    /// </summary>
    FacilityInfo[] IFacilityData.GetAllFacilities()
    {
      Logging.Default.Verbose("Reading all facilities.");

      // Do the select in the database.

      using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();
      return ProjectToFacilityInfo(context.Facilities.Select(f => f));
    }

    FacilityInfo[] IFacilityData.GetFacilities(FacilityFilter filter)
    {
      Logging.Default.Verbose("Getting filtered list of facilities.", filter.FacilityID, filter.Name, filter.Description);

      // Do the select in the database.

      using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();
      // Each filter adds an AND condition and is skipped when unset, so an empty FacilityFilter
      // returns every facility; FacilityID 5 with Name "North" matches only the row with ID 5 and
      // exactly that name.
      IQueryable<FacilityEntity> query = context.Facilities.Select(f => f);

      if (filter.FacilityID.HasValue)
        query = query.Where(f => f.FacilityID == filter.FacilityID.Value);

      // An empty Name is treated like null, so the filter cannot select facilities with an empty
      // name.
      if (!string.IsNullOrEmpty(filter.Name))
        query = query.Where(f => f.Name == filter.Name);

      if (!string.IsNullOrEmpty(filter.Description))
        query = query.Where(f => f.Description == filter.Description);

      if (filter.AssociatedPatientGroup.HasValue)
        query = query.Where(f => f.DefaultPatientGroupID == filter.AssociatedPatientGroup.Value);

      return ProjectToFacilityInfo(query);
    }

    FacilityInfo[] IFacilityData.GetFacilitiesForUser()
    {
      // Narrowing happens only when the active user has restrictions and RestrictFacilities is
      // set; the result is the facilities whose ID appears in restrictions.Facilities.
      MedicalGroupRestrictions restrictions = UserDataProvider.Current.GetMedicalGroupRestrictions(AuthenticationSessionProvider.Current.GetActiveUsersID());
      if (restrictions != null && restrictions.RestrictFacilities)
      {
        using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();
        FacilityInfo[] facilities = ProjectToFacilityInfo(context.Facilities.Where(facility => restrictions.Facilities.Any(i => facility.FacilityID == i)));
        return facilities;
      }

      // Unrestricted users get every facility, because an empty filter adds no conditions.
      return ((IFacilityData)this).GetFacilities(new FacilityFilter { });
    }

    FacilityInfo[] IFacilityData.GetFacilitiesForUser(FacilityFilter filter) => null;

    FacilityInfo[] IFacilityData.GetUserFacilities(int userID)
    {
      Logging.Default.Verbose("Getting facility by user.", userID);
      using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();
      // Joins assignment rows to facilities on FacilityID, keeps the pairs for userID and returns
      // the facility side; a user with no assignments gets an empty array.
      return ProjectToFacilityInfo(context.UserFacilities.Join(context.Facilities, uf => uf.FacilityID, f => f.FacilityID, (uf, f) => new { uf, f }).Where(uf => uf.uf.UserID == userID).Select(uf => uf.f));
    }

    void IFacilityData.SetUserFacilities(int userID, int[] facilityIDs)
    {
      // facilityIDs must not be null, since string.Join and the Contains checks below dereference
      // it.
      Logging.Default.Verbose("Setting facilities for user.", userID, string.Join(",", facilityIDs));

      // Get current facilities.

      IEnumerable<int> current = ((IFacilityData)this).GetUserFacilities(userID).Select(f => f.FacilityID);

      using InternalSecurityContext context = new InternalSecurityContext();

      // Remove.

      foreach (int id in current)
      {
        // Only the difference is applied, so unchanged assignments are not touched; with stored
        // {1,2} and requested {2,3}, facility 1 is removed, 3 is added and 2 is left alone.
        if (!facilityIDs.Contains(id))
        {
          // The removed entity is built from UserID and FacilityID alone, without loading the
          // stored row first.
          context.UserFacilities.Remove(new UserFacilityEntity { UserID = userID, FacilityID = id });
        }
      }

      // Add.

      foreach (int id in facilityIDs)
      {
        if (!current.Contains(id))
        {
          // Removals and additions are only tracked here; nothing reaches the database until the
          // single SaveChanges call.
          context.UserFacilities.Add(new UserFacilityEntity { UserID = userID, FacilityID = id });
        }
      }

      // Commit changes.

      context.SaveChanges();
    }

    private static FacilityInfo[] ProjectToFacilityInfo(IQueryable<FacilityEntity> facilityQuery)
    {
      // ToArray runs the query immediately, which is needed because every caller disposes its
      // context as soon as this returns.
      return facilityQuery.Select(facility => ToFacilityInfo(facility)).ToArray();
    }

    private static FacilityInfo ToFacilityInfo(FacilityEntity facility)
    {
      // Image bytes and image formats are not copied; GetFacilityImageInfo and GetFacilityImages
      // return those.
      return new FacilityInfo
      {
        FacilityID = facility.FacilityID,
        Name = facility.Name,
        Description = facility.Description,
        DefaultPatientGroupID = facility.DefaultPatientGroupID,
        IsDefault = facility.IsDefault,
        ContactName = facility.ContactName,
        Address1 = facility.Address1,
        Address2 = facility.Address2,
        City = facility.City,
        State = facility.State,
        Zip = facility.Zip,
        Phone = facility.Phone,
        Fax = facility.Fax,
        Email = facility.Email,
        WebAddress = facility.WebAddress,
        ModifiedTime = facility.ModifiedTime,
      };
    }

    FacilityInfo IFacilityData.GetFacility(int facilityID)
    {
      Logging.Default.Verbose("Getting facility by ID.", facilityID);

      // Do the select in the database.

      using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();
      // Returns null when no row has this ID; SingleOrDefault throws if more than one row does.
      var facility = context.Facilities.SingleOrDefault(f => f.FacilityID == facilityID);
      if (facility == null)
        return null;

      return ToFacilityInfo(facility);
    }

    FacilityInfo[] IFacilityData.FindFacility(string nameOrAlias, string patientGroup)
    {
      // Lookup order: both arguments blank gives the default facilities; a blank name with a known
      // patient group gives facilities whose default group it is; otherwise an exact name match,
      // then an alias match.
      Logging.Default.Verbose("Finding facility.", nameOrAlias, patientGroup);

      using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();

      // If both are empty, spit out the default facility.

      if (string.IsNullOrWhiteSpace(nameOrAlias) && string.IsNullOrWhiteSpace(patientGroup))
      {
        return
          context.Facilities.Where(f => f.IsDefault).Select(f => ToFacilityInfo(f)).ToArray();
      }

      // If no name or alias, but a patient group is specified, lookup the facility by patient group.

      if (string.IsNullOrWhiteSpace(nameOrAlias) &&
        context.PatientGroups.SingleOrDefault(pg => pg.Name == patientGroup) is PatientGroupEntity group)
      {
        // If the patient group name matches no row, this branch is skipped and the blank
        // nameOrAlias goes on to the name search below.
        return
          context.Facilities.
            Where(f => f.DefaultPatientGroupID == group.PatientGroupID).
            Select(f => ToFacilityInfo(f)).
            ToArray();
      }

      // Get the facilities by name.

      IList<FacilityEntity> facilities =
        context.Facilities.
          Where(f => f.Name == nameOrAlias).
          ToList();

      // If no facility matched the name, look for a facility alias.

      if (!facilities.Any() &&
          context.FacilityAliases.SingleOrDefault(fa => fa.Alias == nameOrAlias) is FacilityAliasEntity alias)
      {
        // An alias points to a single FacilityID, so this gives at most one facility; if neither
        // name nor alias matches, the empty list yields an empty array.
        facilities =
          context.Facilities.
            Where(f => f.FacilityID == alias.FacilityID).
            ToList();
      }

      // Finally, project.

      return facilities.
        Select(f => ToFacilityInfo(f)).
        ToArray();
    }

    /// <summary>
    /// Blank or whitespace strings are stored as null; this mutates the caller's facility object,
    /// so the caller sees the normalized values afterwards.
    /// </summary>
    FacilityInfo IFacilityData.SaveFacility(Meltavex.Security.Facility facility)
    {
      // Processing/pre-processing
      if (string.IsNullOrWhiteSpace(facility.Description))
        facility.Description = null;

      if (string.IsNullOrWhiteSpace(facility.Name))
        facility.Name = null;

      if (string.IsNullOrWhiteSpace(facility.ContactName))
        facility.ContactName = null;

      if (string.IsNullOrWhiteSpace(facility.Address1))
        facility.Address1 = null;

      if (string.IsNullOrWhiteSpace(facility.Address2))
        facility.Address2 = null;

      if (string.IsNullOrWhiteSpace(facility.City))
        facility.City = null;

      if (string.IsNullOrWhiteSpace(facility.State))
        facility.State = null;

      if (string.IsNullOrWhiteSpace(facility.Zip))
        facility.Zip = null;

      if (string.IsNullOrWhiteSpace(facility.Phone))
        facility.Phone = null;

      if (string.IsNullOrWhiteSpace(facility.Fax))
        facility.Fax = null;

      if (string.IsNullOrWhiteSpace(facility.Email))
        facility.Email = null;

      if (string.IsNullOrWhiteSpace(facility.WebAddress))
        facility.WebAddress = null;

      if (string.IsNullOrWhiteSpace(facility.LargeImageFormat))
        facility.LargeImageFormat = null;

      if (string.IsNullOrWhiteSpace(facility.SmallImageFormat))
        facility.SmallImageFormat = null;

      Logging.Default.Verbose("Saving facility.");

      string subType = "";
      string message = "";
      // Audit entries fall back to "System" when no active user name is available.
      string userValue = AuthenticationSessionProvider.Current.GetActiveUsersName() ?? "System";

      
      using InternalSecurityContext context = new InternalSecurityContext();
      // Read before the upsert so it holds the values stored before the change; its presence
      // decides between the edit and create audit texts.
      FacilityEntity? old = context.Facilities.SingleOrDefault(x => x.FacilityID == facility.FacilityID);
      // The upsert runs synchronously and returns the facility ID, which is then used to reload
      // the row.
      int facilityID = context.FacilitiesInsertOrUpdateAsync(facility.FacilityID, facility.Name, facility.Description, facility.DefaultPatientGroupID,
        facility.ContactName, facility.Address1, facility.Address2, facility.City, facility.State, facility.Zip, facility.Phone, facility.Fax, facility.Email,
        facility.WebAddress, facility.LargeImage, facility.LargeImageFormat, facility.SmallImage, facility.SmallImageFormat).GetAwaiter().GetResult();

      if (old != null)
      {
        subType = "Facility Edited";
        message = "Updated Facility Values: \r\n";
        // Only fields whose text differs are listed under the edit header.
        message += CompareOldToNew(old, facility);
      }
      else
      {
        subType = "Facility Created";
        // Reloads the new row by the returned ID so the audit text shows stored values, including
        // IsDefault, which is not passed to the upsert.
        FacilityEntity filteredFacility = context.Facilities.Single(x => x.FacilityID == facilityID);
        message = "New Facility Values: \r\n";
        message += FacilityString(filteredFacility);
      }

      Logging.Default.Audit(subType, message, userValue, new LoggingContext.FacilityContext { FacilityID = facilityID.ToString(), FacilityName = facility.Name });

      // Single throws if the saved row cannot be found by the returned ID.
      return context.Facilities.
        Where(f => f.FacilityID == facilityID).
        Select(f => ToFacilityInfo(f)).
        Single();
    }

    /// <summary>
    /// Writes one "Label: value," line per field; a null value prints as an empty string, and
    /// images and ModifiedTime are left out.
    /// </summary>
    public string FacilityString(FacilityEntity facility)
    {
      StringBuilder sb = new StringBuilder();

      sb.AppendLine($"Facility ID: {facility.FacilityID},");
      sb.AppendLine($"Name: {facility.Name},");
      sb.AppendLine($"Description: {facility.Description},");
      sb.AppendLine($"Default Patient Group ID: {facility.DefaultPatientGroupID},");
      sb.AppendLine($"ContactName: {facility.ContactName},");
      sb.AppendLine($"Address1: {facility.Address1},");
      sb.AppendLine($"Address2: {facility.Address2},");
      sb.AppendLine($"City: {facility.City},");
      sb.AppendLine($"State: {facility.State},");
      sb.AppendLine($"Zip: {facility.Zip},");
      sb.AppendLine($"Phone: {facility.Phone},");
      sb.AppendLine($"Fax: {facility.Fax},");
      sb.AppendLine($"Email: {facility.Email},");
      sb.AppendLine($"Web Address: {facility.WebAddress},");
      sb.AppendLine($"Is Default: {facility.IsDefault}");

      return sb.ToString();
    }

    /// <summary>
    /// Every field is compared as text, so numbers and booleans are converted with ToString first;
    /// the result is empty when nothing differs.
    /// </summary>
    public string CompareOldToNew(FacilityEntity oldFacility, Facility newFacility)
    {
      StringBuilder sb = new StringBuilder();

      FormatDiff("FacilityID: ", oldFacility.FacilityID.ToString(), newFacility.FacilityID.ToString(), sb);
      FormatDiff("Name: ", oldFacility.Name, newFacility.Name, sb);
      FormatDiff("Description: ", oldFacility.Description, newFacility.Description, sb);
      FormatDiff("Default Patient Group ID: ", oldFacility.DefaultPatientGroupID.ToString(), newFacility.DefaultPatientGroupID.ToString(), sb);
      FormatDiff("Contact Name: ", oldFacility.ContactName, newFacility.ContactName, sb);
      FormatDiff("Address 1: ", oldFacility.Address1, newFacility.Address1, sb);
      FormatDiff("Address 2: ", oldFacility.Address2, newFacility.Address2, sb);
      FormatDiff("City: ", oldFacility.City, newFacility.City, sb);
      FormatDiff("State: ", oldFacility.State, newFacility.State, sb);
      FormatDiff("Zip: ", oldFacility.Zip, newFacility.Zip, sb);
      FormatDiff("Phone: ", oldFacility.Phone, newFacility.Phone, sb);
      FormatDiff("Fax: ", oldFacility.Fax, newFacility.Fax, sb);
      FormatDiff("Email: ", oldFacility.Email, newFacility.Email, sb);
      FormatDiff("Web Address: ", oldFacility.WebAddress, newFacility.WebAddress, sb);
      FormatDiff("Is Default: ", oldFacility.IsDefault.ToString(), newFacility.IsDefault.ToString(), sb);

      return sb.ToString();
    }

    private void FormatDiff(string parameter, string oldVal, string newVal, StringBuilder builder)
    {
      // String inequality compares values, and null differs from empty; an old "" against a new
      // null, which SaveFacility produces for blank input, is reported. Example: City "Ames" to
      // "Boone" appends "City:  --- Old: Ames  New: Boone".
      if (oldVal != newVal)
      {
        builder.AppendLine($"{parameter} --- Old: {oldVal}  New: {newVal}");
      }
    }

    FacilityImageInfo IFacilityData.GetFacilityImageInfo(int facilityID)
    {
      Logging.Default.Verbose("Getting facility image info.", facilityID);

      using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();
      // Reports whether image bytes exist instead of returning them; returns null when no facility
      // has this ID.
      return
        context.Facilities.
        Where(facility => facility.FacilityID == facilityID).
        Select(facility => new FacilityImageInfo
        {
          FacilityID = facility.FacilityID,
          FacilityName = facility.Name,
          ModifiedTime = facility.ModifiedTime,
          HasLargeImage = facility.LargeImage != null,
          LargeImageFormat = facility.LargeImageFormat,
          HasSmallImage = facility.SmallImage != null,
          SmallImageFormat = facility.SmallImageFormat,
        }).FirstOrDefault();
    }

    FacilityImageData IFacilityData.GetFacilityImages(int facilityID)
    {
      Logging.Default.Verbose("Getting facility images.", facilityID);

      using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();
      // Unlike GetFacilityImageInfo, this returns the image bytes themselves, or null when the ID
      // is unknown.
      return
        context.Facilities.
        Where(f => f.FacilityID == facilityID).
        Select(f => new FacilityImageData
        {
          FacilityID = f.FacilityID,
          LargeImage = f.LargeImage,
          LargeImageFormat = f.LargeImageFormat,
          ModifiedTime = f.ModifiedTime,
          Name = f.Name,
          SmallImage = f.SmallImage,
          SmallImageFormat = f.SmallImageFormat,
        }).FirstOrDefault();
    }

    void IFacilityData.DeleteFacility(int facilityID)
    {
      Logging.Default.Verbose("Deleting facility.", facilityID);
      using InternalSecurityContext context = new InternalSecurityContext();
      // The delete is done by the context method and awaited synchronously; no audit entry is
      // written here.
      context.FacilitiesDeleteAsync(facilityID).GetAwaiter().GetResult();
    }

    int? IFacilityData.GetDefaultFacilityID()
    {
      using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();
      // FirstOrDefault gives 0 when no row is marked default, and 0 is mapped to null, so a
      // default facility with ID 0 is also reported as null.
      return
        context.Facilities.
        Where(facility => facility.IsDefault == true).
        Select(facility => facility.FacilityID).
        FirstOrDefault() is int id && id != 0 ? id : null;
    }

    void IFacilityData.SetDefaultFacility(int facilityID)
    {
      Logging.Default.Verbose("Setting default facility.", facilityID);
      using InternalSecurityContext context = new InternalSecurityContext();

      // The change is made by the context method, awaited synchronously; this method does nothing
      // else.
      context.FacilitiesSetDefaultAsync(facilityID).GetAwaiter().GetResult();
    }

    FacilityAliasInfo[] IFacilityData.GetFacilityAliases(int? facilityID, string alias)
    {
      Logging.Default.Verbose("Reading facility aliases.", facilityID, alias);

      // Do the select in the database.
      using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();
      // Rows are projected before filtering, so the filters below apply to the projected
      // FacilityID and Alias; a null ID and a blank alias return every alias.
      IQueryable<FacilityAliasInfo> query = context.FacilityAliases.Select(f => new FacilityAliasInfo
      {
        Alias = f.Alias,
        FacilityID = f.FacilityID,
        FacilityName = f.Name
      });

      if (facilityID != null)
        query = query.Where(f => f.FacilityID == facilityID);

      if (!string.IsNullOrWhiteSpace(alias))
        query = query.Where(f => f.Alias == alias);

      return query.ToArray();
    }

    void IFacilityData.SaveFacilityAlias(int facilityID, string alias)
    {
      Logging.Default.Verbose("Saving facility alias.", facilityID, alias);
      using InternalSecurityContext context = new InternalSecurityContext();
      // The insert-or-update is done by the context method and awaited synchronously.
      context.FacilityAliasesInsertOrUpdateAsync(facilityID, alias).GetAwaiter().GetResult();
    }

    void IFacilityData.DeleteFacilityAlias(int facilityID, string alias)
    {
      Logging.Default.Verbose("Deleting facility alias.", facilityID, alias);
      using InternalSecurityContext context = new InternalSecurityContext();
      // Removes the alias for this facility ID and alias pair through the context method.
      context.FacilityAliasesDeleteAsync(facilityID, alias).GetAwaiter().GetResult();
    }

    public bool? FacilityIsBeingUsed(int facilityID)
    {
      using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();

      // Passes the context method's nullable result through unchanged, awaiting it synchronously.
      return context.FacilityIsBeingUsedAsync(facilityID).GetAwaiter().GetResult();
    }

    #endregion
  }
}
