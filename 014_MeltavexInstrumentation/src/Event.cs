namespace Meltavex.Instrumentation
{
using System;
using System.Security;
using System.Threading;
using System.Diagnostics;
using System.Runtime.Serialization;
using Meltavex.Common.Configuration;
using Meltavex.Security;

/// <summary>
/// This model organizes interaction with the Event logging system. This model has its origins in System Center Operation Manager's Event Logging system
/// and is basically the same, with the exception these are multi-thread and multi-process capable. Also, all of the types are simple primitives that
/// make it easier to consume accross SOAP web services and client applications in various languages.
/// </summary>
[Serializable]
[DataContract]
public class Event
{
    /// <summary>
    /// Initializes a new instance of an Event object. This constructo should not be called unless you also plan
    /// to pass an Event object to the MonitoringServices function calls.
    /// </summary>
    /// <remarks> Automatically populated fields are: TimeStamp, TimeStampUTC, MachineName, MachineID,
    /// Product, Application, Version, Thread, Process and GlobalUID. </remarks>
    /// <param name="initializeDiscoverableProperties"> 
    /// If true the system will automatically populate the discoverable properties. If false, no properties are populated. 
    /// </param>
    public Event(bool initializeDiscoverableProperties)
    {
        // When this is false, all fields keep their defaults: strings are null and GlobalUID is
        // Guid.Empty.
        if (initializeDiscoverableProperties)
        {
            this.TimeStamp = DateTime.Now;
            // The UTC value is derived from the same reading as TimeStamp, so the two always
            // describe the same instant.
            this.TimeStampUTC = TimeStamp.ToUniversalTime();
            this.MachineName = Environment.MachineName;
            this.MachineID = Win32.GetLocalMachineSID();
            this.Product = Settings.ProductName;
            this.Application = ApplicationSettings.ApplicationName;
            this.Version = Settings.FileVersionInfo.ProductVersion;
            var thread = System.Threading.Thread.CurrentThread;
            // An unnamed thread gives only the id, for example "12". A named thread gives
            // "12=Worker".
            if (string.IsNullOrEmpty(thread.Name))
                this.Thread = thread.ManagedThreadId.ToString();
            else
                this.Thread = string.Format("{0}={1}", thread.ManagedThreadId.ToString(), thread.Name);
            this.Process = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            // A fresh GUID is created for every populated event. Events built with the empty
            // constructor keep Guid.Empty until the server assigns one.
            this.GlobalUID = System.Guid.NewGuid();
        }
    }
 
    /// <summary>
    /// Initializes a new instance of an Event object. This constructo should not be called unless you also plan
    /// to pass an Event object to the MonitoringServices function calls.
    /// </summary>
    /// <remarks> Calling this constructor leaves all properties unpopulated. </remarks>
    public Event()
    { }

    /// <summary>
    /// Formats the time stamp, severity, application, thread, message, details and context as a single line of text.
    /// </summary>
    public override string ToString()
    {
        // The format is fixed and uses 24-hour time with milliseconds, for example "03/05/2024
        // 14:07:09.123".
        return string.Format(StringFormat,
		  	this.TimeStamp.ToString("MM/dd/yyyy HH:mm:ss.fff"),
		  	this.Severity,
            this.Application,
            this.Thread,
            this.Message,
            this.Details,
            this.Context);
    }

    /// <summary>
    /// This function adds a category to the list of categories belonging to this item. Categories are a comma seperated list,
    /// this method makes it easy to append the next category.
    /// </summary>
    /// <param name="category"></param>
    public void AddCategory (string category)
    {
		// Categories are joined with a bare comma and no de-duplication, so adding "A" twice gives
		// "A,A". A category containing a comma splits into two entries.
		if (string.IsNullOrEmpty(this.Categories))
			this.Categories = category;
		else
			this.Categories = string.Format("{0},{1}", Categories, category);
    }

    /// <summary> Each event instance is given its own unique ID. Normally set by the database server. </summary>
    [DataMember]
    public virtual long ID { get; set; }

    /// <summary>
    /// Initialized by the API with the name of the sending product.
    /// </summary>
    [DataMember]
    public virtual string Product { get; set; }

    /// <summary>
    /// Initialized by the API with the name of the sending application.
    /// </summary>
    [DataMember]
    public virtual string Application { get; set; }

    /// <summary>
    /// This is the description of the event. This is how it will be displayed in the view console and in the log files.
    /// </summary>
    [DataMember]
    public virtual string Message { get; set; }

    /// <summary>
    /// This is the description of the event. This is how it will be displayed in the view console and in the log files.
    /// </summary>
    [DataMember]
    public virtual string Details { get; set; }

    /// <summary>
    /// This value is not currently populated or used by the products. It may be implemented in a future product release.
    /// </summary>
    [DataMember]
    public virtual string CallStack { get; set; }

    /// <summary> 
    /// The list of categories to help organize the event system. Categories helps id the part of the system
    /// that generates the event. This list is comma separated (for XML transport simplicity), use the AddCategory function
    /// to add a new category to the list of categories.
    /// 
    /// Example usage: (MergeEngine,PatientDemographics)
    /// </summary>
    [DataMember]
    public virtual string Categories { get; set; }

    /// <summary>
    /// Defined by the caller and an be any string identifying the context of the error, could be the accession number, MRN
    /// or any other interesting piece of info. 
    /// </summary>
    [DataMember]
    public virtual string Context { get; set; }

    /// <summary>
    /// Defined by the caller and can be any integer identifying the specific type of event. 
    /// </summary>
    [DataMember]
    public virtual int? Code { get; set; }

    /// <summary>
    /// Event priority level, only events with a priority level equal to or lower than the priority level specified in the configuration are
    /// actually recorded, all others are discarded. If missing, the server records the event automatically. The following priority levels
    /// are defined.
    ///
    /// Common Options in order of importance
    /// <list type="bullet">
    ///    <listheader>
    ///        <term>Number</term>
    ///        <description>Severity</description>
    ///    </listheader>
    ///    <item>
    ///        <term>1</term>
    ///        <description>Critical / Emergency</description>
    ///    </item>
    ///    <item>
    ///        <term>2</term>
    ///        <description>Alert / Error</description>
    ///    </item>
    ///    <item>
    ///        <term>3</term>
    ///        <description>Warning</description>
    ///    </item>
    ///    <item>
    ///        <term>4</term>
    ///        <description>Notice / Statistics</description>
    ///    </item>
    ///    <item>
    ///        <term>5</term>
    ///        <description>Information</description>
    ///    </item>
    ///    <item>
    ///        <term>6</term>
    ///        <description>Activity / Debug</description>
    ///    </item>
    /// </list>
    /// </summary>
    [DataMember]
    public virtual int? Priority { get; set; }

    /// <summary> Human readable version of priority, based on log4j desinations. </summary>
    [DataMember]
    public virtual string Severity { get; set; }

    /// <summary>
    /// This value is not currently populated or used by the products. It may be implemented in a future product release.
    /// </summary>
    [DataMember]
    public virtual System.Guid? SystemID { get; set; }
 
    /// <summary>
    /// Initialized by the API with the machine name of the local machine. 
    /// </summary>
    [DataMember]
    public virtual string MachineName { get; set; }
 
    /// <summary>
    /// Initialized by the API with the SID of the local machine.
    /// </summary>
    [DataMember]
    public virtual string MachineID { get; set; }
 
    /// <summary>
    /// Initialized by the API with the user name under which the application in running.
    /// </summary>
    [DataMember]
    public virtual string UserName { get; set; }
 
    /// <summary>
    /// This value is not currently populated or used by the products. It may be implemented in a future product release.
    /// </summary>
    [DataMember]
    public virtual string Activity { get; set; }
 
    /// <summary>
    /// Initialized by the API with the process ID of the sending application.
    /// </summary>
    [DataMember]
    public virtual string Process { get; set; }
 
    /// <summary>
    /// Initialized by the API with the version string of the application.
    /// </summary>
    [DataMember]
    public virtual string Version { get; set; }
 
    /// <summary>
    /// Initialized by the API with the thread ID of the sending thread in the application. The format of this field 
    /// follows the pattern: {ManagedThreadID}={Name} (where ManagedThreadID is the CLR assigned unique ID and Name is
    /// the thread name as it was initialized by the application).
    /// </summary>
    [DataMember]
    public virtual string Thread { get; set; }
    
    /// <summary>
    /// Time that the event was created. This property is initialized by the API when the event is created and is more accurate
    /// than the storage time that the server assigns to each event when it is store in the database.
    /// </summary>
    [DataMember]
    public virtual DateTime TimeStamp { get; set; }

    /// <summary> The UTC time that the event is stored, set by the database. </summary>
    [DataMember]
    public virtual DateTime StoredUTC { get; set; }

    /// <summary>
    /// Time that the event was created in UTC. This property is initialized by the API when the event is created and is more accurate
    /// than the storage time that the server assigns to each event when it is store in the database.
    /// </summary>
    [DataMember]
    public virtual DateTime TimeStampUTC { get; set; }

    /// <summary>
    /// The GUID for an event that originated from a known GUID. This is generated automatically by the API. The
    /// server may use this value to avoid duplicate entries in the server backed database. The server sets this value
    /// if it is not set by the API.
    /// </summary>
    [DataMember]
    public virtual System.Guid GlobalUID { get; set; }

    /// <summary> The UTC time of the next forward attempt. </summary>
    [DataMember]
    public virtual DateTime? ForwardUTC { get; set; }

    /// <summary>
    /// The placeholders are, in order: timestamp, severity in parentheses, application, thread in
    /// parentheses, message, details and context.
    /// </summary>
    private const string StringFormat = "{0} ({1}) {2} ({3}): {4} {5} {6}";
}

}
