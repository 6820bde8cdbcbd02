/*
 * Holds one named string setting with an integer id and two timestamps, marked both Serializable
 * and DataContract so field-based binary serialization and the data-contract serializer both
 * accept it. Its date setters store times as Local, the opposite convention to the UTC-stamping
 * configuration classes.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Configuration
{
    /// <summary>
    /// Setting
    /// </summary>
    [Serializable]
    [DataContract]
    public class Setting
    {
        /// <summary>
        /// Default CTOR
        /// </summary>
        public Setting()
        {
        }

        /// <summary>
        /// Getter/setter
        /// </summary>
        [DataMember()]
        public int SettingID
        {
            // DataMember has no Order here, so DataContractSerializer writes these members
            // alphabetically: CreatedOnDate, LastUpdateDate, Name, SettingID, Value.
            get
            {
                return this._settingID;
            }
            set
            {
                if ((this._settingID != value))
                {
                    this._settingID = value;
                }
            }
        }

        /// <summary>
        /// Getter/setter
        /// </summary>
        [DataMember()]
        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                if ((this._name != value))
                {
                    this._name = value;
                }
            }
        }

        /// <summary>
        /// Getter/setter
        /// </summary>
        [DataMember()]
        public string Value
        {
            get
            {
                return this._value;
            }
            set
            {
                if ((this._value != value))
                {
                    this._value = value;
                }
            }
        }

        /// <summary>
        /// Getter/Setter
        /// </summary>
        [DataMember()]
        public DateTime CreatedOnDate
        {
            get
            {
                return this._createdOnDate;
            }
            set
            {
                if (value.Kind != DateTimeKind.Local)
                {
                    // ToUniversalTime treats an unspecified value as local, so it returns to the
                    // same clock reading stamped Local; a Utc value becomes local time: 10:00 Utc
                    // on a UTC+2 machine is stored as 12:00 Local.
                    value = value.ToUniversalTime().ToLocalTime();
                }

                // The != operator compares ticks only, so a new value equal in clock reading but
                // different in Kind does not replace the stored one.
                if ((this._createdOnDate != value))
                {
                    this._createdOnDate = value;
                }
            }
        }

        /// <summary>
        /// Getter/Setter
        /// </summary>
        [DataMember()]
        public DateTime LastUpdateDate
        {
            get
            {
                return this._lastUpdateDate;
            }
            set
            {
                if (value.Kind != DateTimeKind.Local)
                {
                    // Same local normalization as CreatedOnDate, applied to deserialized values as
                    // well, since DataMember sits on the property.
                    value = value.ToUniversalTime().ToLocalTime();
                }

                if ((this._lastUpdateDate != value))
                {
                    this._lastUpdateDate = value;
                }
            }
        }

        //************************************************************************
        #region System Generated Code

        private int _settingID;
        private string _name;
        private string _value;
        private DateTime _createdOnDate;
        private DateTime _lastUpdateDate;

        #endregion
    }
}
