/*
 * Writes events to the global Serilog logger as structured entries. Each event becomes a property
 * map ordered by the enum's declaration order. That single ordering produces both the message
 * template, the message followed by one named placeholder per property, and the array of values.
 * Serilog therefore binds each value to the placeholder in the same position. Excluded properties
 * are removed before either is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;

namespace Meltavex.Instrumentation
{
    /// <summary>
    /// This event writer sends events to the global Serilog logger.
    /// </summary>  
    public sealed class SerilogWriter : IEventWriter, IItemWriter<Event, EventFilter>
    {
        /// <summary>
        /// When true, each placeholder is preceded by its name as literal text, and entries are
        /// separated by " | ".
        /// </summary>
        private readonly bool _includePropertyTitles;
        public SerilogWriter()
            : this(false)
        {
        }

        public SerilogWriter(MeltavexEventPropertyNames[] propertiesToExclude) : this(propertiesToExclude, false)
        {
        }

        public SerilogWriter(bool includePropertyTitles)
            : this(Array.Empty<MeltavexEventPropertyNames>(), includePropertyTitles)
        {
        }

        private readonly MeltavexEventPropertyNames[] _propertiesToExclude = Array.Empty<MeltavexEventPropertyNames>();
        private EventFilter _eventFilter = new EventFilter();
        /// <summary>
        /// Through the shorter constructors, exclusions default to none and titles to off.
        /// </summary>
        public SerilogWriter(MeltavexEventPropertyNames[] propertiesToExclude, bool includePropertyTitles)
        {
            _propertiesToExclude = propertiesToExclude;
            _includePropertyTitles = includePropertyTitles;
        }


        /// <summary>
        /// The interface property and GetFilter/SetFilter read and write the same field.
        /// </summary>
        EventFilter IItemWriter<Event, EventFilter>.Filter { get => _eventFilter; set => _eventFilter = value; }

        /// <summary>
        /// The ordered map is enumerated twice, once for the template and once for the values. Both
        /// passes sort the same dictionary, so the positions line up.
        /// </summary>
        private void Add(Event newItem)
        {
            var propertiesDictionary = CreateOrderedPropertiesMap(newItem);
            Log.Logger.Write(newItem.ToLogEventLevel(),
                CreateMessageTemplate(newItem, propertiesDictionary), propertiesDictionary.Select(p => p.Value).ToArray());
        }

        void IItemWriter<Event, EventFilter>.Add(Event newItem)
        {
            Add(newItem);
        }

        /// <summary>
        /// Events are written one at a time, in array order.
        /// </summary>
        void IItemWriter<Event, EventFilter>.AddRange(Event[] newItems)
        {
            foreach (var newItem in newItems)
            {
                Add(newItem);
            }
        }

        public EventFilter GetFilter()
        {
            return _eventFilter;
        }

        public void SetFilter(EventFilter value)
        {
            _eventFilter = value;
        }

        /// <summary>
        /// If only Detail and Thread remain, the message "Disk low" gives "Disk low {Detail}
        /// {Thread}", or with titles "Disk low | Detail: {Detail} | Thread: {Thread}". A null
        /// message adds nothing, so the template then starts with the separator.
        /// </summary>
        private string CreateMessageTemplate(Event meltavexEvent,
          IOrderedEnumerable<KeyValuePair<MeltavexEventPropertyNames, object>> propertiesDictionary)
        {
            propertiesDictionary.OrderBy(kp => kp.Key);
            // Braces in the message are doubled so Serilog shows them as text instead of binding them.
            var message = meltavexEvent.Message?.Replace("{", "{{").Replace("}", "}}");
            if (_includePropertyTitles)
            {
                var eventProperties =
                string.Join(" | ", propertiesDictionary.Select(k => $"{k.Key}: {{{k.Key}}}"));
                return message + (eventProperties.Length > 0 ? " | " + eventProperties : string.Empty);
            }
            var eventTemplate = string.Join(" ", propertiesDictionary.Select(k => "{" + k.Key + "}"));
            return message + (eventTemplate.Length > 0 ? " " + eventTemplate : string.Empty);
        }
        /// <summary>
        /// Every event field is added, then Activity and Categories with length limits, and then
        /// the exclusions are removed. Removing a property that is not present does nothing.
        /// </summary>
        private IOrderedEnumerable<KeyValuePair<MeltavexEventPropertyNames, object>> CreateOrderedPropertiesMap(Event meltavexEvent)
        {
            // create a dictionary of properties and proper values to interpolate as the message structure and args
            var propertiesDictionary = new Dictionary<MeltavexEventPropertyNames, object>
            {
              {MeltavexEventPropertyNames.Detail, meltavexEvent.Details },
              {MeltavexEventPropertyNames.Context, meltavexEvent.Context },
              {MeltavexEventPropertyNames.CallStack, meltavexEvent.CallStack},
              {MeltavexEventPropertyNames.Thread, meltavexEvent.Thread},
              {MeltavexEventPropertyNames.MachineName, meltavexEvent.MachineName},
              {MeltavexEventPropertyNames.Priority, meltavexEvent.Priority},
              {MeltavexEventPropertyNames.Severity, meltavexEvent.Severity },
              {MeltavexEventPropertyNames.Process, meltavexEvent.Process},
              {MeltavexEventPropertyNames.Application, meltavexEvent.Application},
              {MeltavexEventPropertyNames.Product, meltavexEvent.Product},
              {MeltavexEventPropertyNames.UserName, meltavexEvent.UserName},
              {MeltavexEventPropertyNames.Version, meltavexEvent.Version}
            };

            // An Activity longer than 50 characters is replaced entirely by a fixed note rather
            // than cut.
            if (!string.IsNullOrEmpty(meltavexEvent.Activity) && meltavexEvent.Activity.Length > 50)
            {
                propertiesDictionary.Add(MeltavexEventPropertyNames.Activity, "No activity captured");
            }
            else
            {
                propertiesDictionary.Add(MeltavexEventPropertyNames.Activity, meltavexEvent.Activity);
            }

            // Categories over 50 characters are cut to the first 50 plus "...", 53 characters in
            // total.
            if (!string.IsNullOrEmpty(meltavexEvent.Categories) && meltavexEvent.Categories.Length > 50)
            {
                propertiesDictionary.Add(MeltavexEventPropertyNames.Categories,
                    meltavexEvent.Categories.Substring(0, 50) + "...");
            }
            else
            {
                propertiesDictionary.Add(MeltavexEventPropertyNames.Categories, meltavexEvent.Categories);
            }


            foreach (var eventName in _propertiesToExclude)
            {
                propertiesDictionary.Remove(eventName);
            }
            // Sorting is by enum value, so reordering MeltavexEventPropertyNames changes the field
            // order in every log line.
            return propertiesDictionary.OrderBy(d => d.Key);
        }



        /// <summary>
        /// Event properties that can be excluded from what is logged.
        /// </summary>
        public enum MeltavexEventPropertyNames
        {
            Detail,
            Context,
            CallStack,
            Thread,
            Activity,
            Categories,
            MachineName,
            Priority,
            Severity,
            Process,
            Application,
            Product,
            UserName,
            Version
        }
    }
}
