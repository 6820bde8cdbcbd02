namespace Meltavex.Instrumentation
{
using System;
using System.Security;
using System.Runtime.Serialization;
using Meltavex.Common.Configuration;
using Meltavex.Security;


[Serializable]
[DataContract]
public class Audit
{
    /// <summary>
    /// Initializes a new instance of an Audit object. This constructor should not be called unless you also plan
    /// to pass an Audit object to the MonitoringServices function calls.
    /// </summary>
    /// <remarks> 
    /// Automatically populated fields are: TimeStamp, MachineName,
    /// MachineID, Application and Product. 
    /// </remarks>
    /// <param name="initializeDiscoverableProperties">
    /// If true the system will automatically populate the discoverable properties. If false, no properties are populated. 
    /// </param>
    public Audit(bool initializeDiscoverableProperties)
    {
        // When this is false, every property keeps its default value: strings stay null and
        // TimeStamp stays DateTime.MinValue.
        if (initializeDiscoverableProperties)
        {
            // TimeStamp is local time. Unlike Event, no UTC copy is kept alongside it.
            this.TimeStamp = DateTime.Now;
            this.MachineName = Environment.MachineName;
            this.MachineID = Win32.GetLocalMachineSID();
            this.Product = Settings.ProductName;
            // UserName is not filled in here even though its own summary says the API initializes
            // it.
            this.Application = ApplicationSettings.ApplicationName;
        }
    }

    /// <summary>
    /// Initializes a new instance of an Audit object. This constructor should not be called unless you also plan
    /// to pass an Audit object to the MonitoringServices function calls.
    /// </summary>
    /// <remarks> Calling this constructor leaves all properties unpopulated. </remarks>
    public Audit()
    { }

    /// <summary>
    /// Formats the time stamp, application, operation, details, context and user name as a single line of text.
    /// </summary>
    public override string ToString()
    {
        // The date and time parts are built separately and then passed as argument {0} of
        // StringFormat.
        return string.Format(StringFormat,
            string.Format("{0} {1}", this.TimeStamp.ToShortDateString(), this.TimeStamp.ToLongTimeString()),
            this.Application,
            this.Operation,
            this.Details,
            this.Context,
            this.UserName);
    }


    /// <summary> Each event instance is given its own unique ID. Normally set by the database server. </summary>
    [DataMember]
    public virtual long ID { get; set; }

    /// <summary>
    /// The text of the message sent to the server. The value itself is not verified or shortened in the API. It is
    /// recommended that this be text and be no longer than 64 characters.
    /// </summary>
    [DataMember]
    public virtual string Operation { get; set; }

    /// <summary>
    /// This is the description of the event. This is how it will be displayed in the view console and in the log files.
    /// </summary>
    [DataMember]
    public virtual string Details { get; set; }

    /// <summary>
    /// Initialized by the API with the user name under which the application in running.
    /// </summary>
    [DataMember]
    public virtual string UserName { get; set; }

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
    /// Initialized by the API with the name of the sender's software package. 
    /// </summary>
    [DataMember]
    public virtual string Product { get; set; }

    /// <summary>
    /// Initialized by the API with the name of the application running the package defined by Product.
    /// </summary>
    [DataMember]
    public virtual string Application { get; set; }

    /// <summary>
    /// Defined by the caller and an be any string identifying the context of the audit, could be a workflow, study ID, etc.
    /// </summary>
    [DataMember]
    public virtual string Context { get; set; }

    /// <summary> The time that the audit was created. </summary>
    [DataMember]
    public virtual DateTime TimeStamp { get; set; }

    /// <summary> This value can be used to reference some object </summary>
    [DataMember]
    public virtual long? ReferenceID { get; set; }

    /// <summary> Indicates the type of entity for the reference. Use of this field is product specific. </summary>
    [DataMember]
    public virtual byte? ReferenceType { get; set; }
    
    /// <summary>
    /// The placeholders are, in order: timestamp, application, operation, details, context and user
    /// name in parentheses.
    /// </summary>
    private const string StringFormat = "{0} {1}: {2} {3} {4} ({5})";
}


}
