/*
 * Models the eForms patient packet limited use parameters as JSON: a top object holding a required
 * security node and a required non-security node. Each string constructor calls the base
 * DeserializeFromJson to build a temporary instance, copies that instance's properties onto the
 * new object, and rethrows any failure as a FormatException with the original error as its inner
 * exception. The Newtonsoft JsonProperty Required settings decide which keys must appear in the
 * JSON and which may be null.
 */
using Newtonsoft.Json;
using Meltavex.Json.Nodes.Interfaces;
using System;

namespace Meltavex.Json.EForms
{
    /// <summary>
    /// Defines the limited use data required for eForms patient packet authentication
    /// </summary>
    public class EFormPatientPacketLimitedUseParameters : JsonStructureBase
    {
        public EFormPatientPacketLimitedUseParameters()
        {
        }

        public EFormPatientPacketLimitedUseParameters(string json)
        {
            // A missing or null required member in either nested node also fails here, so callers
            // see a single FormatException type.
            try
            {
                EFormPatientPacketLimitedUseParameters value = DeserializeFromJson<EFormPatientPacketLimitedUseParameters>(json);
                Security = value.Security;
                NonSecurity = value.NonSecurity;
            }
            catch (Exception exp)
            {
                throw new FormatException("String used to build EFormPatientPacketLimitedUseParameters caused error(s).", exp);
            }
        }

        /// <summary>
        /// Always means the key must be present with a non-null value, or deserialization throws.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public EFormPatientPacketSecurityNode Security { get; set; }

        [JsonProperty(Required = Required.Always)]
        public EFormsPatientPacketNonSecurityNode NonSecurity { get; set; }
    }

    public class EFormPatientPacketSecurityChallenge : JsonStructureBase
    {
        public const char DescriptionSeparator = '\r';

        /// <summary>
        /// Because this is Always, a SecurityChallengeInfo object that is present must include a
        /// non-null ChallengeDescription.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string ChallengeDescription { get; set; }
    }

    /// <summary>
    /// Security portion of the eForms patient packet limited use parameters
    /// </summary>
    public class EFormPatientPacketSecurityNode : JsonStructureBase, ISecurityNode
    {
        public EFormPatientPacketSecurityNode()
        {
        }

        public EFormPatientPacketSecurityNode(string nodeString)
        {
            try
            {
                // Only these three properties are copied, so any other data in the temporary
                // instance is dropped.
                EFormPatientPacketSecurityNode value = DeserializeFromJson<EFormPatientPacketSecurityNode>(nodeString);
                EncryptedGUID = value.EncryptedGUID;
                Type = value.Type;
                SecurityChallengeInfo = value.SecurityChallengeInfo;
            }
            catch (Exception exp)
            {
                throw new FormatException("String used to build EFormPatientPacketSecurityNode caused error(s).", exp);
            }
        }

        /// <summary>
        /// Default lets this key be absent or null.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string EncryptedGUID { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string Type { get; set; }

        [JsonProperty(Required = Required.Default)]
        public EFormPatientPacketSecurityChallenge SecurityChallengeInfo { get; set; }
    }

    public class EFormsPatientPacketNonSecurityNode : JsonStructureBase, INonSecurityNode
    {
        public EFormsPatientPacketNonSecurityNode()
        {
        }

        public EFormsPatientPacketNonSecurityNode(string nodeString)
        {
            try
            {
                EFormsPatientPacketNonSecurityNode value = DeserializeFromJson<EFormsPatientPacketNonSecurityNode>(nodeString);
                PatientID = value.PatientID;
                PatientGroup = value.PatientGroup;
                Url = value.Url;
                ProcedureID = value.ProcedureID;
                // The array reference is taken over directly; nothing else holds the temporary
                // instance afterwards.
                DocumentIDs = value.DocumentIDs;
            }
            catch (Exception exp)
            {
                throw new FormatException("String used to build EFormsPatientPacketNonSecurityNode caused error(s).", exp);
            }
        }

        [JsonProperty(Required = Required.Always)]
        public string PatientID { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string PatientGroup { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string Url { get; set; }

        /// <summary>
        /// Always on a long means the key must be present; a JSON null fails because a long cannot
        /// hold null.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public long ProcedureID { get; set; }

        /// <summary>
        /// AllowNull requires the key but accepts null, so "DocumentIDs": null deserializes, while
        /// omitting the key throws.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public long[] DocumentIDs { get; set; }
    }
}
