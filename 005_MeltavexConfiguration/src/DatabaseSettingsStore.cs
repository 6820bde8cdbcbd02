/*
 * Stores named settings as text rows through MainSettingsContext, with each name prefixed by a
 * path built once from user, company, product, application and edition. A read prefers a usable
 * database row. Otherwise a Machine store copies a value from LocalSettingsContext; failing that,
 * a value from the OldSettings registry or the caller's default is written to the database. After
 * a usable database value is read, its registry entry is deleted. Typed getters and setters
 * convert through strings, with numbers in the invariant culture, and most database calls run in a
 * TransactionScope that suppresses any ambient transaction.
 */
using static Meltavex.Common.Configuration.Settings;
using Meltavex.Configuration.Data;
using Meltavex.Instrumentation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Transactions;

namespace Meltavex.Configuration
{
    public class DatabaseSettingsStore : ISettingsStore
    {
        #region fields

        public readonly string Company;
        public readonly string Product;
        public readonly string Application;
        public readonly string Edition;
        public readonly string UserName;

        /// <summary>
        /// Backslash-joined path prefix, computed once in the constructor and put in front of every
        /// setting name that lacks it.
        /// </summary>
        private readonly string _area;

        private readonly StoreType _storeType;

        /// <summary>
        /// Registry store holding values from before the database; it is set by the factory, and
        /// when it is null every registry lookup, copy and delete is skipped.
        /// </summary>
        internal RegistrySettings OldSettings;

        #endregion fields

        #region ctor

        internal DatabaseSettingsStore(StoreType storeType, string company, string product, string application, string edition, string userName)
        {
            _storeType = storeType;

            // A missing user name is filled per store type: the machine name for Machine and the
            // current user name for Roaming. Other types keep it empty, which puts All at the
            // start of the path.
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

            string[] pathParts = new string[]
                                     {
                                         UserName,
                                         Company,
                                         Product,
                                         Application,
                                         Edition,
                                     };

            // Reversing makes the loop start from Edition, so empty parts at that end are dropped
            // until the first non-empty one, while later empty parts become All; the list is
            // reversed back afterwards. Example: user U, company C, empty product, application A
            // and empty edition give U\C\All\A.
            Array.Reverse(pathParts);

            List<string> parts = new List<string>();
            bool hasValue = false;
            foreach (string pathPart in pathParts)
            {
                if (!string.IsNullOrEmpty(pathPart))
                {
                    hasValue = true;
                    parts.Add(pathPart);
                }
                else
                {
                    if (hasValue)
                    {
                        parts.Add("All");
                    }
                }
            }

            // With every part empty the area is just All.
            if (parts.Count == 0)
            {
                parts.Add("All");
            }

            parts.Reverse();
            _area = string.Join(@"\", parts.ToArray());
        }
        #endregion ctor

        #region properties

        protected string Area
        {
            get { return _area; }
        }

        #endregion properties

        #region methods

        /// <summary>
        /// Leaves a name that already begins with the area unchanged, so a full name passed back in
        /// is not prefixed twice; otherwise name X under area U\C becomes U\C\X.
        /// </summary>
        private string GetFullName(string name)
        {
            if (name.StartsWith(Area))
            {
                return name;
            }

            return Area + @"\" + name;
        }

        private void SetValue(string name, string newValue)
        {
            string fullName = GetFullName(name);

            try
            {
                // Suppress keeps this write out of any transaction the caller has open; async flow
                // lets the scope follow the awaited call, which is then waited on synchronously.
                using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled))
                {
                    using (MainSettingsContext context = new MainSettingsContext())
                    {
                        context.SettingsSetValueByNameAsync(fullName, newValue).GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
                // The full name and store type are added to the exception's Data, and the
                // exception is rethrown with its stack intact.
                ex.Data["Setting"] = fullName;
                ex.Data["Setting Type"] = _storeType.ToString();
                throw;
            }
        }

        /// <summary>
        /// allowEmptyString decides whether an empty stored value counts as found; typed getters
        /// pass false so that an empty row falls through to migration or the default.
        /// </summary>
        private string GetValue(string name, string defaultValue, bool allowEmptyString)
        {
            string fullName = GetFullName(name);
            string value = null;

            try
            {
                using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled))
                {
                    Trace.WriteLine("Creating MainSettingsContext");
                    using (var context = new MainSettingsContext())
                    {
                        Trace.WriteLine($"Getting Setting {fullName}");
                        // SingleOrDefault gives null when no row has this name and throws if more
                        // than one does.
                        var setting = context.Settings.SingleOrDefault(s => s.Name == fullName);

                        if (setting != null)
                        {
                            value = setting.Value;
                        }

                        // A row counts when empty values are allowed or its value is non-empty;
                        // with allowEmptyString true, even a null value is returned.
                        if ((setting != null) && (allowEmptyString || !string.IsNullOrEmpty(value)))
                        {
                            // The database now holds the value, so the older registry copy is
                            // deleted under the short name.
                            if (OldSettings != null)
                            {
                                Trace.WriteLine("Looking for setting in Old Settings");

                                if (OldSettings.Exists(name))
                                {
                                    OldSettings.DeleteSetting(name);
                                }
                            }

                            return value;
                        }

                        // Migration from LocalSettingsContext happens only for Machine stores and
                        // only when no row exists at all; a row with an empty value skips it.
                        if (_storeType == StoreType.Machine)
                        {
                            if (!context.Settings.Any(s => s.Name == fullName))
                            {
                                // Read & Migrate Old Value
                                using (var localContext = new LocalSettingsContext())
                                {
                                    var localSetting = localContext.Settings.SingleOrDefault(s => s.Name == fullName);

                                    if ((localSetting != null) && (allowEmptyString || !string.IsNullOrEmpty(localSetting.Value)))
                                    {
                                        value = localSetting.Value;

                                        // The local value is copied into the main database through
                                        // the open context, and then the registry copy is removed.
                                        context.SettingsSetValueByNameAsync(fullName, localSetting.Value).GetAwaiter().GetResult();

                                        if (OldSettings != null)
                                        {
                                            if (OldSettings.Exists(name))
                                            {
                                                OldSettings.DeleteSetting(name);
                                            }
                                        }

                                        return value;
                                    }
                                }
                            }
                        }

                        // The registry value is copied to the database through SetValue, whose
                        // failure is only logged at verbose level, so the read still returns the
                        // registry value. The registry entry stays until a later read finds the
                        // row.
                        if ((OldSettings != null) && OldSettings.Exists(name))
                        {
                            value = OldSettings.GetString(name, null);

                            try
                            {
                                SetValue(name, value);
                            }
                            catch (Exception ex)
                            {
                                ex.Data["Setting"] = fullName;
                                ex.Data["Setting Type"] = _storeType.ToString();
                                Logging.Default.Verbose("Unable to move setting value into the database.", ex);
                            }
                        }
                        else
                        {
                            value = defaultValue;
                        }

                        // The chosen registry or default value is also written through the open
                        // context. For example, GetInt with default 5 on an empty row, with no
                        // registry entry, stores and returns 5.
                        context.SettingsSetValueByNameAsync(fullName, value).GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
                // Outer failures get only the full name added before the rethrow; failures of the
                // inner SetValue are caught earlier and never reach here.
                ex.Data["Setting"] = fullName;
                throw;
            }

            return value;
        }

        /// <summary>
        /// Removes only the database row under the full name; any registry or local copy is left as
        /// it is.
        /// </summary>
        private void DeleteSetting(string name)
        {
            string fullName = GetFullName(name);

            using (MainSettingsContext context = new MainSettingsContext())
            {
                context.SettingsDeleteByNameAsync(fullName).GetAwaiter().GetResult();
            }
        }

        #endregion methods

        #region ISettingsStore members

        /// <summary>
        /// Checks only the main database, not LocalSettingsContext or the registry, so a value that
        /// GetString would still migrate is reported as absent.
        /// </summary>
        bool ISettingsStore.Exists(string name)
        {
            string fullName = GetFullName(name);

            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Suppress))
            {
                using (MainSettingsContext context = new MainSettingsContext())
                {
                    return context.Settings.Any(s => s.Name == fullName);
                }
            }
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
            // bool.ToString gives True or False, which bool.Parse reads back; stored text that
            // does not parse throws FormatException.
            return bool.Parse(GetValue(name, defaultValue.ToString(), false));
        }

        void ISettingsStore.SetBool(string name, bool newValue)
        {
            SetValue(name, newValue.ToString());
        }

        int ISettingsStore.GetInt(string name, int defaultValue)
        {
            // Invariant formatting and parsing keep the text the same under every machine culture;
            // stored text that is not a valid int, including an out-of-range number, makes
            // int.Parse throw.
            return int.Parse(GetValue(name, defaultValue.ToString(NumberFormatInfo.InvariantInfo), false), NumberFormatInfo.InvariantInfo);
        }

        void ISettingsStore.SetInt(string name, int newValue)
        {
            SetValue(name, newValue.ToString(NumberFormatInfo.InvariantInfo));
        }

        long ISettingsStore.GetLong(string name, long defaultValue)
        {
            return long.Parse(GetValue(name, defaultValue.ToString(NumberFormatInfo.InvariantInfo), false), NumberFormatInfo.InvariantInfo);
        }

        void ISettingsStore.SetLong(string name, long newValue)
        {
            SetValue(name, newValue.ToString(NumberFormatInfo.InvariantInfo));
        }

        double ISettingsStore.GetDouble(string name, double defaultValue)
        {
            // For example, 1234.5 is stored and read as 1234.5 and never as 1234,5, whatever the
            // current culture.
            return double.Parse(GetValue(name, defaultValue.ToString(NumberFormatInfo.InvariantInfo), false), NumberFormatInfo.InvariantInfo);
        }

        void ISettingsStore.SetDouble(string name, double newValue)
        {
            SetValue(name, newValue.ToString(NumberFormatInfo.InvariantInfo));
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
