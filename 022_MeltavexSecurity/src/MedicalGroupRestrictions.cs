using System.Collections.Generic;

namespace Meltavex.Security
{
    //---------------------------------------------------------------------------------------------
    public class MedicalGroupRestrictions
    {
        //-----------------------------------------------------------------------------------------
        public int UserID { get; internal set; }

        //-----------------------------------------------------------------------------------------
        public bool RestrictPatientGroups { get; internal set; }

        //-----------------------------------------------------------------------------------------
        public ICollection<string> PatientGroups { get; internal set; }

        //-----------------------------------------------------------------------------------------
        public bool RestrictFacilities { get; internal set; }

        //-----------------------------------------------------------------------------------------
        public ICollection<int> Facilities { get; internal set; }

        //-----------------------------------------------------------------------------------------
        public bool RestrictPeers { get; internal set; }

        //-----------------------------------------------------------------------------------------
        public ICollection<int> Peers { get; internal set; }
    }
}
