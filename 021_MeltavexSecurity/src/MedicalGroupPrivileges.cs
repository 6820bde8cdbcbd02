using System;

namespace Meltavex.Security
{
    /// <summary>
    /// The privileges that can be granted to a medical group.
    /// </summary>
    [Serializable]
    public enum MedicalGroupPrivileges
    {
        /// <summary>
        /// Referring users may view all patients.
        /// </summary>
        ReferringViewAllPatients,
        /// <summary>
        /// Referring users may view only the patients in their medical group.
        /// </summary>
        ReferringViewPatientsInMedGroup,
        /// <summary>
        /// Referring users may streamline procedures.
        /// </summary>
        ReferringCanStreamlineProcedures,
    }
}
