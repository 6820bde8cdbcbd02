/*
 * Holds a user's medical group restriction entries together with flags for referring roles and
 * medical groups, and derives from them whether the user's view is restricted. UserHasRestrictions
 * reads the flags in a fixed order on each call, so the flags and the list should be filled before
 * it is read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Meltavex.Security
{
    //---------------------------------------------------------------------------------------------
    public sealed class UserRestrictionsAndMedicalGroups
    {
        //-----------------------------------------------------------------------------------------
        internal UserRestrictionsAndMedicalGroups()
        {
            // Starting with an empty list keeps All below from meeting null, unless internal code
            // replaces the list.
            this.MedicalGroupRestrictionsList = new List<MedicalGroupRestrictions>();
        }

        //-----------------------------------------------------------------------------------------
        public List<MedicalGroupRestrictions> MedicalGroupRestrictionsList { get; internal set; }

        //-----------------------------------------------------------------------------------------
        public int UserID { get; internal set; }

        //-----------------------------------------------------------------------------------------
        public bool UserHasReferringRole { get; set; }

        //-----------------------------------------------------------------------------------------
        public bool UserHasMedicalGroups { get; internal set; }

        //-----------------------------------------------------------------------------------------
        public bool MedicalGroupsDefined { get; internal set; }

        //-----------------------------------------------------------------------------------------
        public bool UserHasRestrictions
        {
            get
            {
                // A referring role makes the user restricted regardless of the medical group
                // flags.
                if (this.UserHasReferringRole == true)
                {
                    return true;
                }

                // With no medical groups defined at all, there is nothing to restrict by.
                if (this.MedicalGroupsDefined == false)
                {
                    return false;
                }

                if (this.UserHasMedicalGroups == true)
                {
                    // The user is restricted only if every entry limits facilities or patient
                    // groups, and RestrictPeers is not consulted. For example, one entry with
                    // facilities on and one with both off gives false. An empty list gives true,
                    // since All is true over no items.
                    return this.MedicalGroupRestrictionsList.All(mgr => { return (mgr.RestrictFacilities || mgr.RestrictPatientGroups); });
                }

                // Groups are defined but the user belongs to none, which counts as restricted.
                return true;
            }
        }
    }
}
