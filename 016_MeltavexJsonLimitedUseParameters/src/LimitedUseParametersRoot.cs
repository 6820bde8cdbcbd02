/*
 * Models the top-level JSON document, which pairs a security node with a non-security node. The
 * string constructor parses into a temporary instance, copies both parts across, and reports any
 * parse failure as a FormatException that keeps the cause as its inner exception.
 */
using System;
using Newtonsoft.Json;
using Meltavex.Json.Nodes.Interfaces;

namespace Meltavex.Json.LimitedUseParameters;

public class LimitedUseParametersRoot : JsonStructureBase
{
    public LimitedUseParametersRoot()
    {
    }

    public LimitedUseParametersRoot(string json)
    {
        try
        {
            var deserializedLimitedUseParameters = DeserializeFromJson<LimitedUseParametersRoot>(json);
            // Only these two properties are copied, so any property added later stays unset unless
            // it is copied here too.
            Security = deserializedLimitedUseParameters.Security;
            NonSecurity = deserializedLimitedUseParameters.NonSecurity;
        }
        catch (Exception ex)
        {
            throw new FormatException("String used to build LimitedUseParametersRoot caused error(s).", ex);
        }
    }

    [JsonProperty(Required = Required.Always)]
    public SecurityChallengeSecurityNode Security { get; set; }

    [JsonProperty(Required = Required.Always)]
    public NonSecurityNode NonSecurity { get; set; }
}
