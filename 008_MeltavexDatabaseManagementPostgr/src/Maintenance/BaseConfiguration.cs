using System;
using System.Xml.Serialization;

namespace Meltavex.Database.Management
{
    /// <summary>
    /// Maintenance settings read from a configuration's XML. XmlSerializer cannot write a
    /// TimeSpan, so the time of day travels as text ("02:00:00").
    /// </summary>
    public class BaseConfiguration
    {
        [XmlIgnore]
        public TimeSpan MaintenanceTimeOfDay { get; set; } = TimeSpan.FromHours(2);

        [XmlElement("MaintenanceTimeOfDay")]
        public string MaintenanceTimeOfDayText
        {
            get => MaintenanceTimeOfDay.ToString();
            set => MaintenanceTimeOfDay = TimeSpan.Parse(value);
        }

        public Weekdays IndexRebuildDays { get; set; } = Weekdays.Sunday;
    }
}
