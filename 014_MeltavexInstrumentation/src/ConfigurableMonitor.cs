namespace Meltavex.Instrumentation
{
    
using System;
using System.IO;
using System.Xml.Serialization;
using Meltavex.Common.Configuration;

/// <summary>
/// Base monitor class that provides an event based interface to create robust recurring monitoring tasks. The class provides
/// a mechanism to start and stop the monitor as well as notifications when error conditions are encountered and when there are
/// additional informational notifications. 
/// </summary>
public abstract class ConfigurableMonitor : ConfigurableMonitor<MonitorConfiguration>
{
    public ConfigurableMonitor(bool autoUpdateConfiguration) : base(autoUpdateConfiguration)
    { }
}

public abstract class ConfigurableMonitor<ConfigT> : MonitorBase, IConfigurationProcessor
    where ConfigT : MonitorConfiguration, new()
{
    ConfigT _configuration = new ConfigT();

    public ConfigurableMonitor(bool autoUpdateConfiguration)
    {
        // When automatic updates are off, the monitor keeps the defaults from new ConfigT() until
        // the configuration is set some other way.
        if (autoUpdateConfiguration)
            ConfigurationManager.Add(this);
    }

    /// <summary> The default implementation of the ConfigurationType is the FriendlyName of the process. </summary>
    protected virtual string ConfigurationTypeName { get { return this.FriendlyName; } }
    protected ConfigT MyConfiguration { get { return _configuration; } }

    #region IConfigurationProcessor Members

    protected virtual void ProcessConfiguration(Configuration configuration)
    {
        this.ProcessConfigurationValue(configuration.GetValue());
    }

    protected virtual void ProcessConfigurationValue(Stream configurationValue)
    {
        var serializer = new XmlSerializer(typeof(ConfigT));
        // If deserialization throws, the previous configuration stays in place.
        _configuration = (ConfigT)serializer.Deserialize(configurationValue);
    }

    protected virtual void RevertToDefaultConfiguration()
    {
        _configuration = new ConfigT();
    }

    /// <summary> Value is the similiar to FriendlyName, this is used when getting a new configuration. By default this is the FriendlyName of the monitor. </summary>
    string IConfigurationProcessor.ConfigurationType { get { return this.ConfigurationTypeName; } }

    /// <summary> Called by the Configuration Management System, when a new local configuration VALUE has been pulled down. </summary>
    void IConfigurationProcessor.Process(Configuration configuration)
    {
        this.ProcessConfiguration(configuration);
    }

    /// <summary> Called by the Configuration Management System, when the local configuration could not be found. </summary>
    void IConfigurationProcessor.RevertToDefault()
    {
        this.RevertToDefaultConfiguration();
    }

    #endregion
}

/// <summary>
/// Monitor objects are designed to permit common operations to be performed at an interval that is
/// defined at initialization. This base object provides the basic common code for monitoring.
/// </summary>
public abstract class IntervalBasedMonitor : IntervalBasedMonitor<IntervalBasedMonitorConfiguration>
{
    public IntervalBasedMonitor(bool autoUpdateConfiguration) : base(autoUpdateConfiguration)
    { }
}

public abstract class IntervalBasedMonitor<ConfigT> : ConfigurableMonitor<ConfigT>
    where ConfigT : IntervalBasedMonitorConfiguration, new()
{
    System.Threading.Timer _timer;
    bool _processing;

    public IntervalBasedMonitor(bool autoUpdateConfiguration) : base(autoUpdateConfiguration)
    { }

    private static Random Random = new Random();

    public override void Start()
    {
        if (_timer != null)
            throw new InvalidOperationException(string.Format("The {0} monitor is already started.", this.FriendlyName));
        base.Start();

        // give the system a chance to get up and running and stagger the scanner (up to 10 minutes)
        var delay = Random.Next(10);
        // The period is read only once here. OnProcess reapplies the current Interval on every
        // tick, so configuration changes take effect after the next run.
        _timer = new System.Threading.Timer(this.OnProcess, null,
            TimeSpan.FromMinutes(delay),
            this.MyConfiguration.Interval);
    }

    public override void Stop()
    {
        base.Stop();
        if (_timer != null)
            _timer.Dispose();
        _timer = null;
    }

    private void OnProcess(object state)
    {
        // This flag skips a tick that overlaps a run still in progress. It is a plain field with
        // no lock around it.
        if (_processing)
            return;

        _processing = true;
        try
        {
            // The timer is rescheduled before Process runs, so a run longer than the Interval will
            // overlap the next tick, and that tick is then skipped.
            _timer.Change(MyConfiguration.Interval, MyConfiguration.Interval);
            // A disabled monitor still ticks and reports that it is disabled on every interval.
            if (MyConfiguration.Enabled)
                this.Process();
            else
                this.OnNotify(string.Format("'{0}' is currently disabled.", this.FriendlyName));
        }
        catch (Exception ex)
        {
            OnException(string.Format("An error occurred in monitor '{0}'.", this.FriendlyName), ex);
        }
        finally
        {
            _processing = false;
        }
    }

    /// <summary> Abstract member that is called by the polling system on the main configured interval. </summary>
    protected abstract void Process();
}


public class MonitorConfiguration
{
    public bool Enabled;
}

public class IntervalBasedMonitorConfiguration : MonitorConfiguration
{
    public IntervalBasedMonitorConfiguration()
    {
        Interval = TimeSpan.FromHours(1);
    }

    /// <summary>
    /// Interval is not serialized; in XML it goes through UpdateEveryXMinutes.
    /// </summary>
    [XmlIgnore]
    public TimeSpan Interval { get; set;}

    public int UpdateEveryXMinutes
    {
        get
        {
            // Fractional minutes are truncated, so 90 seconds reads back as 1.
            return (int)this.Interval.TotalMinutes;
        }
        set
        {
            // Zero and negative values are rejected, so the timer never gets a zero or negative
            // period from configuration.
            if (value < 1)
                throw new ArgumentOutOfRangeException("UpdateEveryXMinutes",
                    "Only integers larger than 0 are allowed for UpdateEveryXMinutes.");
            this.Interval = TimeSpan.FromMinutes(value);
        }
    }
}
}
