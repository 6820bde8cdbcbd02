/*
 * Describes a password change for one account: encrypted old and new passwords, privilege levels,
 * and flags choosing where the update applies and which products are authorized. AdminUser derives
 * an admin flag from the free-text PrivilegeAccessLevels.
 */
using System;
using System.Runtime.Serialization;
using System.Linq;

namespace Meltavex.Common.Interfaces
{
    [Serializable]
    [DataContract]
    public class PasswordUpdateRequest
    {
        public static string PrivilegeLevelAdmin = "admin";
        public static string PrivilegeLevelReadOnly = "readonly";
        public static string PrivilegeLevelNone = "none";

        #region Data Members

        [Flags]
        public enum PrivilegeLevel
        {
            None = 0,
            ReadOnly = 1,
            Administrator = 2
        }

        /// <summary>
        /// Flag bits combine, so ProductDatabase is Product | Database (1 | 2 = 3), and
        /// ProductDatabaseWindows (7) sets all three.
        /// </summary>
        [Flags]
        public enum UserUpdatePaths
        {
            None = 0,
            Product = 1,
            Database = 2,
            Windows = 4,
            ProductDatabase = 3,
            ProductWindows = 5,
            DatabaseWindows = 6,
            ProductDatabaseWindows = 7
        }

        /// <summary>
        /// This enum is not marked [Flags], yet RISAndPACS (3) equals RIS | PACS.
        /// </summary>
        public enum AuthorizedProducts
        {
            None = 0,
            RIS = 1,
            PACS = 2,
            RISAndPACS = 3
        }

        [DataMember]
        public string UserName { get; set; }
        [DataMember]
        public string Domain { get; set; }
        [DataMember]
        public string NewPassword_Encrypted { get; set; }
        [DataMember]
        public string OldPassword_Encrypted { get; set; }
        [DataMember]
        public string[] PrivilegeAccessLevels { get; set; }
        /// <summary>
        /// These three levels have no [DataMember], so data contract serialization leaves them out.
        /// </summary>
        public PrivilegeLevel DatabasePrivilegeLevel { get; set; }
        public PrivilegeLevel WindowsPrivilegeLevel { get; set; }
        public PrivilegeLevel ProductPrivilegeLevel { get; set; }
        [DataMember]
        public int ManagedAccountID { get; set; }
        [DataMember]
        public UserUpdatePaths UpdatePaths { get; set; }
        [DataMember]
        public AuthorizedProducts Products { get; set; }

        #endregion

        #region Helper methods

        /// <summary>
        /// True when any entry matches admin, administrator, all or superuser, ignoring case. For
        /// example, {"ReadOnly", "ADMIN"} gives true, and a null array gives false.
        /// </summary>
        public bool AdminUser
        {
            get 
            {
                var admins = new string[] { "admin", "administrator", "all", "superuser" };
                return PrivilegeAccessLevels != null && PrivilegeAccessLevels.Where(r => admins.Contains(r, StringComparer.InvariantCultureIgnoreCase)).Any(); 
            }         
        }
        #endregion
    }
}
