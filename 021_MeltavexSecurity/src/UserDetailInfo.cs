/*
 * Extends User with role and medical group names and two MFA flags; having no DataMember
 * attribute, these four are skipped by data contract serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class UserDetailInfo :User
    {
        public string[] RoleNames { get; set; }
        public string[] MedicalGroupNames { get; set; }
        public bool MfaEnrolled { get; set; }
        public bool MfaExempt { get; set; }
    }
}
