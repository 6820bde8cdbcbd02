using System.ServiceModel;

namespace Meltavex.Security
{
	/// <summary>
	/// Provides method to acquire and modify information about facility.
	/// </summary>
	[ServiceContract]
	public interface IFacilityData
	{
		/// <summary>
		/// Retrieves information about all defined facilities.
		/// </summary>
		[OperationContract]
		FacilityInfo[] GetAllFacilities();

		/// <summary>
		/// Retrieves information about all defined facilities, filtered by facility filter  .
		/// </summary>
		[OperationContract]
		FacilityInfo[] GetFacilities(FacilityFilter filter);

		/// <summary>
		/// Retrieves information about all defined facilities for the current user, using the user's
		/// setting of FilterPatientSelectPages.
		/// </summary>
		[OperationContract]
		FacilityInfo[] GetFacilitiesForUser();

		/// <summary>
		/// Retrieves information about all defined facilities for the current user, filtered with the 
		/// filter provided,using the user's setting of FilterPatientSelectPages.
		/// </summary>
		[OperationContract(Name = "GetFacilitiesForUserByFilter")]
		FacilityInfo[] GetFacilitiesForUser(FacilityFilter filter);

		/// <summary>
		/// Retrieves information about a specific facility.
		/// </summary>
		/// <param name="facilityID">ID of a facility to find.</param>
		[OperationContract]
		FacilityInfo GetFacility(int facilityID);

		/// <summary>
		/// Retrieves information about the facilities matching a name or alias.
		/// </summary>
		/// <param name="nameOrAlias">Name or alias of a facility to find.</param>
		/// <param name="patientGroup">The patientgroup the name or alias applies to (can be null or empty)</param>
		[OperationContract]
		FacilityInfo[] FindFacility(string nameOrAlias, string patientGroup);


		/// <summary>
		/// Creates or modifies a facility with the provided parameters,
		/// depending on facility ID.
		/// </summary>
		/// <param name="facility">description of facility to create or modify</param>
		[OperationContract]
		FacilityInfo SaveFacility(
			Facility facility);

        /// <summary>
        /// Returns information about the background and logo images for this facility.
        /// No image data is passed, but metadata about the image is.
        /// </summary>
        [OperationContract]
        FacilityImageInfo GetFacilityImageInfo(int facilityID);
        /// <summary>
        /// Retrieves the logo and background images for the given facility, or null if either (or both)
        /// images are not present.
        /// </summary>
		[OperationContract]
		FacilityImageData GetFacilityImages(int facilityID);

		/// <summary>
		/// Delete a facility.
		/// </summary>
		/// <param name="facilityID">ID of a facility to delete.</param>
		[OperationContract]
		void DeleteFacility(int facilityID);

		
		/// <summary>
		/// Returns the default facility for use on a client application.  
		/// </summary>
		[OperationContract]
		int? GetDefaultFacilityID();		

		/// <summary>
		/// Sets the default facility for use on client applications.
		/// </summary>
		[OperationContract]
		void SetDefaultFacility(int facilityID);

		/// <summary>
		///  Retrieves the user aliases for a given facility.
		/// </summary>
		/// <param name="facilityID">ID of a facility.</param>
		/// <param name="alias">alias to search for</param>
		[OperationContract]
		FacilityAliasInfo[] GetFacilityAliases(int? facilityID, string alias);

		/// <summary>
		///  Saves a user alias for a given facility.
		/// </summary>
		/// <param name="facilityID">ID of a facility.</param>
		/// <param name="alias">alias to save</param>
		[OperationContract]
		void SaveFacilityAlias(int facilityID, string alias);

        /// <summary>
        /// Returns true/false depending on whether or not this facility is being used
        /// by an object, else returns an EMPTY variable (not null).
        /// </summary>
        [OperationContract]
        bool? FacilityIsBeingUsed(int facilityID);

        /// <summary>
        /// Deletes the user alias specified.  If it is either empty or a restricted alias,
        //  or if the facility ID is invalid, it will append an error to 
        //  the return value.
        /// </summary>
        /// <param name="facilityID">ID of a facility.</param>
        /// <param name="alias">alias to delete</param>
        [OperationContract]
        void DeleteFacilityAlias(int facilityID, string alias);

        [OperationContract]
        FacilityInfo[] GetUserFacilities(int userID);

        [OperationContract]
        void SetUserFacilities(int userID, int[] facilityIDs);




    }
}
