/*
 * Exposes empty test endpoints that only show a service answers, plus a process-wide table of
 * current statistic values for application services. Callers register stored values with
 * UpdateCurrentStateInformation or computed values with AddCurrentStateDelegate. Both are keyed by
 * the upper-cased "Statistic.Property" name. GetCurrentState copies every entry under the same
 * static lock, calling delegates as it goes.
 */
namespace Meltavex.Instrumentation
{
using System;
using System.Security;
using System.Collections.Generic;
using Meltavex.Common.Configuration;
using Meltavex.Security;
using Meltavex.Common.Remoting;

/// <summary> 
/// Basic diagnostic object. This item is primarily to test that the service is running.
/// </summary>
public class Diagnostics : MarshalByRefObject, IDiagnostics, IRemoteDiagnostics
{
    void IDiagnostics.Test()
    {
        // exists solely to test the system connection
    }

    void IRemoteDiagnostics.Test()
    {
        // exists solely to test the system connection
    }

    void IRemoteDiagnostics.Test(byte[] buffer)
    {
        // exists solely to test the system connection
    }
}

/// <summary>
/// Diagnostics for application services.
/// </summary>
public class ApplicationDiagnostics : Diagnostics, IApplicationDiagnostics
{
    readonly static object _StateLocker = new object();
    static Dictionary<string, PropertyInfo> _CurrentState = new Dictionary<string, PropertyInfo>();

    ApplicationIdentification IApplicationDiagnostics.Identification
    {
        get
        {
            return new ApplicationIdentification(true);
        }
    }

    License IApplicationDiagnostics.License
    {
        get
        {
            return License.Current;
        }
    }
    #region Current State Value Mapping

    /// <summary>
    /// Keys are upper-cased, so "Disk.Free" and "DISK.FREE" share one entry. A repeated name
    /// replaces the stored value, but SetValue throws if the existing entry is backed by a
    /// delegate.
    /// </summary>
    public static void UpdateCurrentStateInformation(StatisticInfo info)
    {
        lock (_StateLocker)
        {
            if (_CurrentState.ContainsKey(info.GetFullName().ToUpper()))
            {
                _CurrentState[info.GetFullName().ToUpper()].SetValue (info);
				return;
			}
            else
                _CurrentState.Add (info.GetFullName().ToUpper(), new PropertyInfo(info));
		}
    }

    public static void AddCurrentStateDelegate(string statisticName, string propertyName, GetStatisticDelegate propertyDelegate)
    {
        lock (_StateLocker)
        {
            // Unlike UpdateCurrentStateInformation, any existing entry, whether a stored value or
            // a delegate, causes a throw, so each name can hold only one delegate.
            var fullName = string.Format("{0}.{1}", statisticName, propertyName).ToUpper();
            if (_CurrentState.ContainsKey(fullName))
                throw new NotSupportedException("A delegate or value already exists for getting this property.");
            _CurrentState.Add(fullName, new PropertyInfo(statisticName, propertyName, propertyDelegate));
        }
    }

    protected static StatisticInfo[] GetCurrentState()
    {
        var infos = new List<StatisticInfo>();
        // Delegates run while the lock is held, so a slow delegate holds back updates and
        // registrations until it returns. Entries whose value or delegate result is null are left
        // out of the array.
        lock (_StateLocker)
        {
            // gather all the current states that have a nonnull value.
            foreach (var property in _CurrentState.Values)
                if (property != null)
                {
                    var info = property.GetValue();
                    if (info != null)
                        infos.Add(info);
                }
        }
        return infos.ToArray();
    }

    StatisticInfo[] IApplicationDiagnostics.GetCurrentStateInformation()
    {
        return GetCurrentState();
    }

    #endregion

    public delegate StatisticInfo GetStatisticDelegate();
    /// <summary>
    /// Holds either a fixed value or a delegate. When a delegate is set, GetValue always calls it
    /// and SetValue refuses updates.
    /// </summary>
    private class PropertyInfo
    {
        private StatisticInfo _value;
        private GetStatisticDelegate _delegate;
        public readonly string PropertyName;
        public readonly string StatisticName;

        public PropertyInfo(StatisticInfo initialValue)
        {
            this.PropertyName = initialValue.PropertyName;
            this.StatisticName = initialValue.Name;
            _value = initialValue;
        }

        public PropertyInfo(string statisticName, string propertyName, GetStatisticDelegate propertyDelegate)
        {
            this.PropertyName = propertyName;
            this.StatisticName = statisticName;
            _delegate = propertyDelegate;
        }

        public StatisticInfo GetValue()
        {
			if (_delegate != null) return _delegate();
			return _value;
		}

        public void SetValue(StatisticInfo property)
        {
            // Names are compared after ToUpper, matching the case rule used for the dictionary
            // keys.
            if (property.GetFullName().ToUpper() != this.FullName.ToUpper())
                throw new NotSupportedException("Unable to update the statistic because the current property is not the same property as that being updated.");
            if (_delegate != null)
                throw new NotSupportedException("Unable to update the statistic because this property is dynamically calculated.");
            _value = property;
        }

        /// <summary>
        /// Built from the names captured at construction; for example, "SystemDrive" and "Free"
        /// give "SystemDrive.Free".
        /// </summary>
        public string FullName { get { return string.Format("{0}.{1}", this.StatisticName, this.PropertyName); } }
    }
}

}
