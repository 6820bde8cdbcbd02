/*
 * Keeps one instance's settings in an in-memory dictionary keyed by the name exactly as given,
 * with no path prefix and no database or registry. Reads return the default for a missing name, or
 * for an empty value when empty values are not allowed, without storing that default. Typed
 * getters and setters convert through strings as the database store does, with numbers in the
 * invariant culture.
 */
using static Meltavex.Common.Configuration.Settings;
using System;
using System.Collections.Generic;

namespace Meltavex.Configuration
{
    public class TestSettingsStore : ISettingsStore
    {
        #region fields

        public readonly string Company;
        public readonly string Product;
        public readonly string Application;
        public readonly string Edition;
        public readonly string UserName;

        private readonly StoreType _storeType;
        /// <summary>
        /// Created empty in the constructor; keys use the default string comparer, so names that
        /// differ only by case are separate settings.
        /// </summary>
        private Dictionary<string, string> _settings;

        #endregion fields

        #region ctor

        internal TestSettingsStore(StoreType storeType, string company, string product, string application, string edition, string userName)
        {
            _storeType = storeType;

            // User name defaults match the database store, but here the name is only kept in the
            // public field.
            if (string.IsNullOrEmpty(userName) && storeType == StoreType.Machine)
            {
                userName = Environment.MachineName;
            }

            if (string.IsNullOrEmpty(userName) && storeType == StoreType.Roaming)
            {
                userName = Environment.UserName;
            }

            Company = company;
            Product = product;
            Application = application;
            Edition = edition;
            UserName = userName;

            _settings = new Dictionary<string, string>();
        }

        #endregion ctor

        #region properties

        #endregion properties

        #region methods

        /// <summary>
        /// Adds a new name or overwrites an existing one. A null name makes the dictionary throw,
        /// and the exception gets the name and store type in Data before it is rethrown.
        /// </summary>
        private void SetValue(string name, string newValue)
        {
            try
            {
                if (!_settings.ContainsKey(name))
                {
                    _settings.Add(name, newValue);
                }
                else
                {
                    _settings[name] = newValue;
                }
            }
            catch (Exception ex)
            {
                ex.Data["Setting"] = name;
                ex.Data["Setting Type"] = _storeType.ToString();
                throw;
            }
        }

        /// <summary>
        /// For example, after SetString of an empty string, GetInt with default 7 returns 7 while
        /// GetString returns the empty string; a stored null always yields the default.
        /// </summary>
        private string GetValue(string name, string defaultValue, bool allowEmptyString)
        {
            string value = _settings.ContainsKey(name) ? _settings[name] : null;
            if ((value == null) || ((value.Length == 0) && (!allowEmptyString)))
            {
                value = defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Removing a name that is not present does nothing.
        /// </summary>
        private void DeleteSetting(string name)
        {
            if (_settings.ContainsKey(name))
            {
                _settings.Remove(name);
            }
        }

        #endregion methods

        #region ISettingsStore members

        bool ISettingsStore.Exists(string name)
        {
            return _settings.ContainsKey(name);
        }

        string ISettingsStore.GetString(string name, string defaultValue)
        {
            return GetValue(name, defaultValue, true);
        }

        void ISettingsStore.SetString(string name, string newValue)
        {
            SetValue(name, newValue);
        }

        bool ISettingsStore.GetBool(string name, bool defaultValue)
        {
            // Stored text that does not parse, such as yes, throws FormatException; the default
            // always parses because it comes from bool.ToString.
            return bool.Parse(GetValue(name, defaultValue.ToString(), false));
        }

        void ISettingsStore.SetBool(string name, bool newValue)
        {
            SetValue(name, newValue.ToString());
        }

        int ISettingsStore.GetInt(string name, int defaultValue)
        {
            return int.Parse(GetValue(name, defaultValue.ToString(System.Globalization.NumberFormatInfo.InvariantInfo), false), System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        void ISettingsStore.SetInt(string name, int newValue)
        {
            SetValue(name, newValue.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
        }

        long ISettingsStore.GetLong(string name, long defaultValue)
        {
            return long.Parse(GetValue(name, defaultValue.ToString(System.Globalization.NumberFormatInfo.InvariantInfo), false), System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        void ISettingsStore.SetLong(string name, long newValue)
        {
            SetValue(name, newValue.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
        }

        double ISettingsStore.GetDouble(string name, double defaultValue)
        {
            // Numbers are formatted and parsed with the invariant culture, so text written by the
            // setters always reads back under any current culture.
            return double.Parse(GetValue(name, defaultValue.ToString(System.Globalization.NumberFormatInfo.InvariantInfo), false), System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        void ISettingsStore.SetDouble(string name, double newValue)
        {
            SetValue(name, newValue.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
        }

        /// <summary>
        /// Writes are always allowed.
        /// </summary>
        bool ISettingsStore.IsReadOnly
        {
            get { return false; }
        }
        void ISettingsStore.DeleteSetting(string name)
        {
            DeleteSetting(name);
        }

        #endregion ISettingsStore members
    }
}
