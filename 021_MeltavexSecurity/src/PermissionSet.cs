/*
 * Holds a named set of permission strings behind a lock, so that adds, revokes, checks, merges and
 * snapshots from several threads see one consistent set. Typed permissions such as enum values are
 * stored and matched by their ToString text. Authorize turns a failed check into a
 * SecurityException. Merge unions another set into this one and appends that set's name to a
 * comma-separated list of merged names.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Security;

namespace Meltavex.Security
{
    [Serializable]
    public class PermissionSet
    {
        #region Members

        HashSet<String> _permissions = new HashSet<String>();

        public String Name { get; set; }

        [XmlArrayItem("Permission")]
        public String[] Permissions
        {
            // Returns a fresh array copied under the lock, so callers can enumerate or change it
            // without touching the set.
            get
            {
                lock (_permissions)
                {
                    String[] permissions = new String[_permissions.Count];

                    _permissions.CopyTo(permissions, 0);

                    return permissions;
                }
            }
            set
            {
                // A null value throws inside the loop after Clear has already run, which leaves
                // the set empty. Duplicates in the array collapse to one entry.
                lock (_permissions)
                {
                    _permissions.Clear();

                    foreach (String permission in value)
                    {
                        _permissions.Add(permission);
                    }
                }
            }
        }

        #endregion

        #region Methods

        public void Add<PermissionType>(String permission)
        {
            lock (_permissions)
            {
                _permissions.Add(permission);
            }
        }

        public void Revoke<PermissionType>(PermissionType permission)
        {
            lock (_permissions)
            {
                _permissions.Remove(permission.ToString());
            }
        }

        public Boolean IsAuthorized<PermissionType>(PermissionType permission)
        {
            lock (_permissions)
            {
                // Matching is by ToString, so an enum member Read is authorized only if the string
                // "Read" was added.
                return _permissions.Contains(permission.ToString());
            }
        }

        public void Authorize<PermissionType>(PermissionType permission)
        {
            if (!IsAuthorized(permission))
                throw new SecurityException(String.Format("You do not have permission to perform this operation ({0}).",
                                  permission.ToString()));
        }

        private const String NameSeparator = ", ";

        public void Merge(PermissionSet mergeSet)
        {
            if (mergeSet == null)
                return;

            lock (_permissions)
            {
                _permissions.UnionWith(mergeSet.Permissions);

                // Example: a set named "Admin, Audit" merged with a set named "Viewer" becomes
                // "Admin, Audit, Viewer", while merging another set named "Audit" leaves the name
                // unchanged.
                List<String> permissionSetNames =
                    String.IsNullOrEmpty(this.Name) ?
                        new List<String>() :
                        new List<String>(this.Name.Split(new String[] { NameSeparator },
                                                         StringSplitOptions.RemoveEmptyEntries));

                if (!permissionSetNames.Contains(mergeSet.Name))
                    permissionSetNames.Add(mergeSet.Name);

                this.Name = String.Join(NameSeparator, permissionSetNames.ToArray());
            }
        }

        public PermissionSet Clone()
        {
            return new PermissionSet()
            {
                Name = this.Name,
                Permissions = Permissions.Clone() as String[]
            };
        }

        #endregion
    }
}
