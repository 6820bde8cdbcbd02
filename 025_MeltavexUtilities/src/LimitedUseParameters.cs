/*
 * Converts a set of patient and study restriction values plus an access type to and from a JSON
 * object with a restriction section and a security section. Every JSON key is the ToString name of
 * an IntegrationParameters value. Parsing fills each restriction property from its token, or an
 * empty string when the token is absent. Serializing writes only the non-empty values, but always
 * writes the access type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Meltavex.Common.Configuration;
using System.Security;

namespace Meltavex.Utilities
{
    /// <summary>
    /// Class for limited use parameters utility class.
    /// </summary>
    public class LimitedUseParameters
    {
        /// <summary>
        /// Patient ID.
        /// </summary>
        public string PatientID { get; set; }
        /// <summary>
        /// Patient group assigning authority.
        /// </summary>
        public string PatientGroup { get; set; }
        /// <summary>
        /// Patient study UID.
        /// </summary>
        public string StudyUID { get; set; }
        /// <summary>
        /// Medical group assigning authority.
        /// </summary>
        public string MedicalGroup { get; set; }
        /// <summary>
        /// Patient accession.
        /// </summary>
        public string Accession { get; set; }
        /// <summary>
        /// Access type.
        /// </summary>
        public LimitedUseAccessType AccessType { get; set; }
        /// <summary>
        /// Encrypted limited use parameters GUID for patient access auditing.
        /// </summary>
        public string EncryptedGuid { get; set; }

        /// <summary>
        /// Constructor for limited use parameters.
        /// </summary>
        public LimitedUseParameters()
        {
            // Every string starts empty rather than null, so ToString omits these fields until
            // they are set.
            PatientID = "";
            PatientGroup = "";
            StudyUID = "";
            MedicalGroup = "";
            Accession = "";
            AccessType = LimitedUseAccessType.Unknown;
            EncryptedGuid = "";
        }

        /// <summary>
        /// Constructor for limited use parameters.
        /// </summary>
        /// <param name="limitedUseParametersJson">The limited use parameters json.</param>
        public LimitedUseParameters(string limitedUseParametersJson)
        {
            // On null or empty input nothing is assigned, so the properties keep their default
            // values (null strings); ToString treats null the same as empty. EncryptedGuid is
            // never assigned on any path through this constructor.
            try
            {
                if (!string.IsNullOrEmpty(limitedUseParametersJson))
                {
                    // Malformed text makes JObject.Parse throw JsonReaderException, which the
                    // catch below handles.
                    JObject jObject = JObject.Parse(limitedUseParametersJson);
                    var restriction = jObject.SelectToken(IntegrationParameters.Restriction.ToString());
                    var security = jObject.SelectToken(IntegrationParameters.Security.ToString());
                    // A missing restriction section leaves all five restriction properties at
                    // their defaults, not empty strings.
                    if (restriction != null)
                    {
                        var token = restriction.SelectToken(IntegrationParameters.PatientIDRestriction.ToString());
                        PatientID = token != null ? token.ToString() : "";
                        var patientGroupIDtoken = restriction.SelectToken(IntegrationParameters.PatientGroupRestriction.ToString());
                        PatientGroup = patientGroupIDtoken != null ? patientGroupIDtoken.ToString() : "";
                        var studyUIDtoken = restriction.SelectToken(IntegrationParameters.StudyUIDRestriction.ToString());
                        StudyUID = studyUIDtoken != null ? studyUIDtoken.ToString() : "";
                        var medicalGroupIDtoken = restriction.SelectToken(IntegrationParameters.MedicalGroupRestriction.ToString());
                        MedicalGroup = medicalGroupIDtoken != null ? medicalGroupIDtoken.ToString() : "";
                        var accessiontoken = restriction.SelectToken(IntegrationParameters.Accession.ToString());
                        Accession = accessiontoken != null ? accessiontoken.ToString() : "";
                    }
                    // A missing security section leaves AccessType at its default; a present one
                    // must carry an access type.
                    if (security != null)
                    {
                        var accessTypeToken = security.SelectToken(IntegrationParameters.AccessType.ToString());
                        if (accessTypeToken == null)
                        {
                            // SecurityException is not a JsonReaderException, so it escapes this
                            // constructor to the caller.
                            throw new SecurityException("AccessType not specified in the Security definitions.");
                        }
                        else
                        {
                            // The text comparison is exact and case-sensitive, and anything else
                            // maps to Normal. For example, "PatientAccess" gives PatientAccess,
                            // while "patientaccess" or "Unknown" both give Normal.
                            AccessType = (accessTypeToken.ToString() == LimitedUseAccessType.PatientAccess.ToString()) ? 
                                LimitedUseAccessType.PatientAccess : LimitedUseAccessType.Normal;
                        }
                    }
                }
            }
            catch (JsonReaderException )
            {
                // Malformed JSON resets the restriction fields to empty strings and AccessType to
                // Unknown. EncryptedGuid is not touched.
                PatientID = "";
                PatientGroup = "";
                StudyUID = "";
                MedicalGroup = "";
                Accession = "";
                AccessType = LimitedUseAccessType.Unknown;
            }
        }

        /// <summary>
        /// Override ToString to pack the limited use parameters into a json string.
        /// </summary>
        /// <returns>Return the limited use parameters as a json string.</returns>
        public override string ToString()
        {
            var wrapperObject = new JObject();
            var restrictionObject = new JObject();
            var securityObject = new JObject();
            // Each restriction value is written only when non-empty, so reading the output back
            // yields empty strings for the omitted keys.
            if (!string.IsNullOrEmpty(PatientID))
            {
                restrictionObject.Add(new JProperty(IntegrationParameters.PatientIDRestriction.ToString(), PatientID));
            }
            if (!string.IsNullOrEmpty(PatientGroup))
            {
                restrictionObject.Add(new JProperty(IntegrationParameters.PatientGroupRestriction.ToString(), PatientGroup));
            }
            if (!string.IsNullOrEmpty(StudyUID))
            {
                restrictionObject.Add(new JProperty(IntegrationParameters.StudyUIDRestriction.ToString(), StudyUID));
            }
            if (!string.IsNullOrEmpty(MedicalGroup))
            {
                restrictionObject.Add(new JProperty(IntegrationParameters.MedicalGroupRestriction.ToString(), MedicalGroup));
            }
            if (!string.IsNullOrEmpty(Accession))
            {
                restrictionObject.Add(new JProperty(IntegrationParameters.Accession.ToString(), Accession));
            }
            // The access type is written unconditionally as the enum's name. An Unknown value
            // therefore serializes as "Unknown" and parses back as Normal.
            securityObject.Add(new JProperty(IntegrationParameters.AccessType.ToString(), AccessType.ToString()));
            if (!string.IsNullOrEmpty(EncryptedGuid))
            {
                securityObject.Add(new JProperty(IntegrationParameters.PatientAccessGuidIdentifier.ToString(), EncryptedGuid));
            }
            // Both section objects are added even when empty. Because the security section always
            // holds an access type, parsing this output never reaches the missing-AccessType
            // exception.
            wrapperObject.Add(new JProperty(IntegrationParameters.Restriction.ToString(), restrictionObject));
            wrapperObject.Add(new JProperty(IntegrationParameters.Security.ToString(), securityObject));
            
            return wrapperObject.ToString();
        }
    }
}
