namespace Meltavex.Security
{
    /// <summary>
    /// Combines medical group data, membership and privileges into one contract.
    /// </summary>
    public interface IMedicalGroupDataInternal : IMedicalGroupData, IMedicalGroupMembership, IMedicalGroupPrivileges
    {
        /// <summary>
        /// Gets a list of all the medical groups the user has priveleges for.
        /// </summary>
        MedicalGroupInfo[] GetAllMedicalGroupsUnrestricted();
    }
}
