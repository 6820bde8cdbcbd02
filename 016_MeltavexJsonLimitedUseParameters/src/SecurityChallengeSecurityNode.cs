/*
 * Holds the security part of the document: an encrypted identifier, a mandatory type and an
 * optional challenge. The string constructor parses into a temporary instance, copies the three
 * properties, and wraps any failure in a FormatException.
 */
using System;
using Newtonsoft.Json;
using Meltavex.Json.Nodes.Interfaces;

namespace Meltavex.Json.LimitedUseParameters;

public class SecurityChallengeSecurityNode : JsonStructureBase, ISecurityNode
{
    public SecurityChallengeSecurityNode()
    {
    }

    public SecurityChallengeSecurityNode(string nodeString)
    {
        try
        {
            // The Required checks apply only during this parse, so the parameterless constructor
            // leaves Type null.
            var deserializedSecurityNode = DeserializeFromJson<SecurityChallengeSecurityNode>(nodeString);
            EncryptedGUID = deserializedSecurityNode.EncryptedGUID;
            Type = deserializedSecurityNode.Type;
            SecurityChallengeInfo = deserializedSecurityNode.SecurityChallengeInfo;
        }
        catch (Exception ex)
        {
            throw new FormatException("String used to build SecurityChallengeSecurityNode caused error(s).", ex);
        }
    }

    [JsonProperty(Required = Required.Default)]
    public string EncryptedGUID { get; set; }

    [JsonProperty(Required = Required.Always)]
    public string Type { get; set; }

    /// <summary>
    /// This property may be absent, but when it is present its nested ChallengeDescription is
    /// required.
    /// </summary>
    [JsonProperty(Required = Required.Default)]
    public SecurityChallenge SecurityChallengeInfo { get; set; }

    public class SecurityChallenge : JsonStructureBase
    {
        [JsonProperty(Required = Required.Always)]
        public string ChallengeDescription { get; set; }
    }
}
