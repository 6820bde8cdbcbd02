/*
 * Names integration parameters as integers, covering study, series and image identifiers, patient
 * data, file and folder paths, credentials, licence values, and restriction and access settings.
 */
using System;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// Every member has an explicit value, so adding a name does not shift the others; the entries
    /// from 37 to 41 are restriction variants named after PatientID, PatientGroup, StudyUID and
    /// MedicalGroup.
    /// </summary>
    public enum IntegrationParameters : int
    {
        Accession = 0,
        Address = 1,
        Custom1 = 2,
        Custom2 = 3,
        Custom3 = 4,
        DatasetUID = 5,
        DatasetListFile = 6,
        DatasetLocation = 7,
        DataSource = 8,
        ExamDate = 9,
        ImagesFolder = 10,
        ImageNumber = 11,
        IndirectUserName = 12,
        InstallPath = 13,
        License = 14,
        Modality = 15,
        Password = 16,
        PatientID = 17,
        PatientGroup = 18,
        Port = 19,
        SecondaryCaptureFolder = 20,
        SeriesLocation = 21,
        SeriesUID = 22,
        SkipLicenseAgreement = 23,
        StudyLocation = 24,
        StudyUID = 25,
        Ticket = 26,
        UserFolder = 27,
        UserName = 28,
        PatientCDPath = 29,
        MedicalGroup = 30,
        Guid = 31,
        Salt = 32,
        Type = 33,
        NonSecurity = 34,
        Security = 35,
        EncryptedGuid = 36,
        Restriction = 37,
        PatientIDRestriction = 38,
        PatientGroupRestriction = 39,
        StudyUIDRestriction = 40,
        MedicalGroupRestriction = 41,
        AccessType = 42,
        PatientAccessGuidIdentifier = 43
    }

}
