using System;
using System.ServiceModel;

namespace Meltavex.Security
{
	/// <summary>
	/// Provides method to manage patient group data.
	/// </summary>
	[ServiceContract]
	public interface IPatientGroupData
	{
        /// <summary>
        /// Creates a patient group.
        /// </summary>
        [OperationContract]
        PatientGroupInfo CreatePatientGroup(string name, string description);

        /// <summary>
        /// Returns all patient groups. WARNING: may return more groups than
        /// the user has access to. Use UserPatientPartitionAccess() to
        /// determine a user's access.
        /// </summary>
        [OperationContract]
        PatientGroupInfo[] GetAllPatientGroups();

        /// <summary>
        /// Returns the default patient group.
        /// </summary>
        [OperationContract]
        PatientGroupInfo GetDefaultPatientGroup();

        /// <summary>
        /// Returns a patient group given its ID.
        /// </summary>
        [OperationContract]
        PatientGroupInfo GetPatientGroupByID(int patientGroupID);

        /// <summary>
        /// Returns a patient group given its name.
        /// </summary>
        [OperationContract]
        PatientGroupInfo GetPatientGroupByName(string name);

        /// <summary>
        /// Returns the listing of patient groups available for use by the connected user, 
        /// based on the patient group access table. Users and groups follwing can always 
        /// access patient data using the AllPatientGroupsId.
        /// </summary>
        [OperationContract]
        PatientGroupInfo[] GetPatientGroupsForUser();

        /// <summary>
        /// Sets the given patient group as the default patient group.
        /// </summary>
        [OperationContract]
        void SetDefaultPatientGroup(int patientGroupID);

        /// <summary>
        /// Updates the descripotion for the given patient group.
        /// </summary>
        [OperationContract]
        void UpdatePatientGroupDescription(int patientGroupID, string description);

        /// <summary>
        /// Returns list of MedicalGroups associated with the patient group. 
        /// </summary>
        /// <param name="patientGroupID">patient group ID</param>
        /// <returns>Array of medical group information</returns>
        [OperationContract]
        MedicalGroupInfo[] GetMedicalGroups(int patientGroupID);
	}
}
