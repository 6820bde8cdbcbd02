/*
 * Links a medical group id to a directory object GUID within a particular directory id, with a
 * modification time. Setters assign only when the value differs, and only ModifiedTimeUtc
 * transforms its input. Neither the ids nor the GUID are validated, so an empty GUID or a 0 id is
 * stored as given.
 */
using System;

namespace Meltavex.Security.Data.Internal
{
    public class MedicalGroupToLdapMapEntity
    {
        private int _Id = default(int);
        private int _MedicalGroupId = default(int);
        private Guid _ObjectGuid = default(Guid);
        private int _LdapDirectoryId = default(int);
        private DateTime _ModifiedTimeUtc = default(DateTime);

        public MedicalGroupToLdapMapEntity()
        {
        }

        public int Id
        {
            get
            {
                return _Id;
            }
            set
            {
                if (_Id != value)
                {
                    _Id = value;
                }
            }
        }

        public int MedicalGroupId
        {
            get
            {
                return _MedicalGroupId;
            }
            set
            {
                if (_MedicalGroupId != value)
                {
                    _MedicalGroupId = value;
                }
            }
        }

        public Guid ObjectGuid
        {
            get
            {
                return _ObjectGuid;
            }
            set
            {
                if (_ObjectGuid != value)
                {
                    _ObjectGuid = value;
                }
            }
        }

        public int LdapDirectoryId
        {
            get
            {
                return _LdapDirectoryId;
            }
            set
            {
                if (_LdapDirectoryId != value)
                {
                    _LdapDirectoryId = value;
                }
            }
        }

        public DateTime ModifiedTimeUtc
        {
            get
            {
                return _ModifiedTimeUtc;
            }
            set
            {
                if (value.Kind != DateTimeKind.Utc)
                {
                    // Local values are converted to UTC and Unspecified values are relabelled as
                    // Utc with the same ticks; for example, 09:00 Local at UTC+1 becomes 08:00
                    // Utc, while 09:00 Unspecified becomes 09:00 Utc.
                    value = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
                }

                if (_ModifiedTimeUtc != value)
                {
                    _ModifiedTimeUtc = value;
                }
            }
        }
    }
}
