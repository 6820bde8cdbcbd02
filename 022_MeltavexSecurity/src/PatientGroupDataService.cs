/*
 * Wraps a patient-group data source behind permission checks and exposes it as a remotable object.
 * Each member first asks the current authorization provider for approval, then forwards the call
 * to one static data source taken from PatientGroupDataProvider.Current. Reads use the general
 * check, while creating a group, changing its description and changing the default group demand
 * the EditSite permission. Changing the default group also writes an audit record that names the
 * old and new groups.
 */
namespace Meltavex.Security {
    using Meltavex.Instrumentation;
    using Meltavex.Security.Extensions;
    using System;

    public class PatientGroupDataService : MarshalByRefObject, IPatientGroupData {

        /// <summary>
        /// Captured once when the type is initialized and shared by every instance, so a later
        /// change to PatientGroupDataProvider.Current does not reach this field.
        /// </summary>
        private static IPatientGroupData _PatientGroupData = PatientGroupDataProvider.Current;

        PatientGroupInfo IPatientGroupData.CreatePatientGroup(string name, string description) {
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.EditSite);
            return _PatientGroupData.CreatePatientGroup(name, description);
        }

        PatientGroupInfo[] IPatientGroupData.GetAllPatientGroups() {
            AuthorizationProvider.Current.Authorize();
            return _PatientGroupData.GetAllPatientGroups();
        }

        PatientGroupInfo IPatientGroupData.GetDefaultPatientGroup() {
            AuthorizationProvider.Current.Authorize();
            return _PatientGroupData.GetDefaultPatientGroup();
        }

        PatientGroupInfo IPatientGroupData.GetPatientGroupByID(int patientGroupID) {
            AuthorizationProvider.Current.Authorize();
            return _PatientGroupData.GetPatientGroupByID(patientGroupID);
        }

        PatientGroupInfo IPatientGroupData.GetPatientGroupByName(string name) {
            AuthorizationProvider.Current.Authorize();
            return _PatientGroupData.GetPatientGroupByName(name);
        }

        PatientGroupInfo[] IPatientGroupData.GetPatientGroupsForUser() {
            AuthorizationProvider.Current.Authorize();
            return _PatientGroupData.GetPatientGroupsForUser();
        }

        void IPatientGroupData.SetDefaultPatientGroup(int patientGroupID) {
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.EditSite);
            // The user name is taken before any data changes and becomes the actor on the audit
            // record written below.
            String username = AuthenticationSessionProvider.Current.GetActiveUsersName();
            // The current default is read before the change, because reading it afterwards would
            // return the new group and the audit record would lose the old name.
            PatientGroupInfo oldPatientGroup = _PatientGroupData.GetDefaultPatientGroup();
            _PatientGroupData.SetDefaultPatientGroup(patientGroupID);
            Meltavex.Instrumentation.Logging.Context log = new Meltavex.Instrumentation.Logging.Context();
            // The new group is fetched after the write, so its name comes from stored data rather
            // than from the caller.
            PatientGroupInfo newPatientGroup = _PatientGroupData.GetPatientGroupByID(patientGroupID);
            log.Add(LoggingContextNames.NewPatientGroup, newPatientGroup.Name);
            // The null-conditional keeps a missing previous default from throwing, and the record
            // then carries a null old name.
            log.Add(LoggingContextNames.OldPatientGroup, oldPatientGroup?.Name);
            Meltavex.Instrumentation.Logging.Default.Audit("Default Patient Group Changed", String.Empty, username, log);
        }

        void IPatientGroupData.UpdatePatientGroupDescription(int patientGroupID, string description) {
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.EditSite);
            _PatientGroupData.UpdatePatientGroupDescription(patientGroupID, description);
        }

        MedicalGroupInfo[] IPatientGroupData.GetMedicalGroups(int patientGroupID) {
            AuthorizationProvider.Current.Authorize();
            return _PatientGroupData.GetMedicalGroups(patientGroupID);
        }
    }
}
