/*
 * Holds one stored password record for a directory: an ID, password and salt strings, a string
 * naming the encryption format, and a modification time. Setters assign only when the value
 * differs. No hashing, encryption or validation happens in this type.
 */
using System;

namespace Meltavex.Security.Data.Internal
{
    public class LdapDirectoryPasswordEntity
    {
        private int _ID = default(int);
        private string _Password = default(string);
        private string _Salt = default(string);
        private string _EncryptionFormat = default(string);
        private DateTime _ModifiedTimeUTC = default(DateTime);

        public LdapDirectoryPasswordEntity()
        {
        }

        public int ID
        {
            get
            {
                return _ID;
            }
            set
            {
                if (_ID != value)
                {
                    _ID = value;
                }
            }
        }

        /// <summary>
        /// Stored exactly as given; nothing here transforms it or checks it against Salt or
        /// EncryptionFormat.
        /// </summary>
        public string Password
        {
            get
            {
                return _Password;
            }
            set
            {
                if (_Password != value)
                {
                    _Password = value;
                }
            }
        }

        public string Salt
        {
            get
            {
                return _Salt;
            }
            set
            {
                if (_Salt != value)
                {
                    _Salt = value;
                }
            }
        }

        public string EncryptionFormat
        {
            get
            {
                return _EncryptionFormat;
            }
            set
            {
                if (_EncryptionFormat != value)
                {
                    _EncryptionFormat = value;
                }
            }
        }

        public DateTime ModifiedTimeUTC
        {
            get
            {
                return _ModifiedTimeUTC;
            }
            set
            {
                // Same conversion as in LdapDirectoryEntity: a Local value is converted to UTC,
                // and an Unspecified value keeps its clock time but gets Utc kind.
                if (value.Kind != DateTimeKind.Utc)
                {
                    value = value.ToLocalTime().ToUniversalTime();
                }

                if (_ModifiedTimeUTC != value)
                {
                    _ModifiedTimeUTC = value;
                }
            }
        }
    }
}
