/*
 * Holds the non-security part of the document: patient, group, URL, study and accession values.
 * The string constructor parses into a temporary instance and copies every property across.
 * GetStudyUIDsHashSet merges the primary study UID and the additional study UIDs into one set.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Meltavex.Json.Nodes.Interfaces;

namespace Meltavex.Json.LimitedUseParameters;

public class NonSecurityNode : JsonStructureBase, INonSecurityNode
{
    [JsonProperty(Required = Required.Default)]
    public string[] AdditionalStudyUIDs { get; set; } = Array.Empty<string>();

    public NonSecurityNode()
    {
    }

    public NonSecurityNode(string nodeString)
    {
        try
        {
            // Each property must be listed below, because one that is left out keeps its default
            // after this constructor runs.
            var deserializedNonSecurityNOde = DeserializeFromJson<NonSecurityNode>(nodeString);
            PatientID = deserializedNonSecurityNOde.PatientID;
            PatientGroup = deserializedNonSecurityNOde.PatientGroup;
            Url = deserializedNonSecurityNOde.Url;
            MedicalGroup = deserializedNonSecurityNOde.MedicalGroup;
            StudyUID = deserializedNonSecurityNOde.StudyUID;
            AdditionalStudyUIDs = deserializedNonSecurityNOde.AdditionalStudyUIDs;
            StudyUIDsUpdateWindow = deserializedNonSecurityNOde.StudyUIDsUpdateWindow;
            Accession = deserializedNonSecurityNOde.Accession;
        }
        catch (Exception ex)
        {
            throw new FormatException("String used to build NonSecurityNode caused error(s).", ex);
        }
    }

    [JsonProperty(Required = Required.Default)]
    public string PatientID { get; set; }

    [JsonProperty(Required = Required.Default)]
    public string PatientGroup { get; set; }

    [JsonProperty(Required = Required.Default)]
    public string Url { get; set; }

    [JsonProperty(Required = Required.Default)]
    public string MedicalGroup { get; set; }

    [JsonProperty(Required = Required.Default)]
    public string StudyUID { get; set; }

    /// <summary>
    /// This is a value type, so it is TimeSpan.Zero when the JSON omits it.
    /// </summary>
    [JsonProperty(Required = Required.Default)]
    public TimeSpan StudyUIDsUpdateWindow { get; set; }

    [JsonProperty(Required = Required.Default)]
    public string Accession { get; set; }

    public HashSet<string> GetStudyUIDsHashSet()
    {
        // A null AdditionalStudyUIDs is treated as empty, and duplicates collapse: ["a","b","a"]
        // with StudyUID "b" gives {"a","b"}.
        var studyUIDs = new HashSet<string>(AdditionalStudyUIDs ?? Array.Empty<string>());
        if (string.IsNullOrEmpty(StudyUID) is false)
        {
            studyUIDs.Add(StudyUID);
        }
        return studyUIDs;
    }
}
