/*
 * Adapts the instrumentation event writer to Serilog. Each added event, single or in a batch, is
 * written to the global Log.Logger at the level that ToLogEventLevel gives. The filter is only
 * stored and handed back; Add never consults it.
 */
using Meltavex.Instrumentation;
using Serilog;
namespace RabbitMQ.InstallationSupport
{
    public sealed class SerilogWriter : IEventWriter
    {
        /// <summary>
        /// Starts as a new filter, and all three explicit filter members read or replace this one
        /// field.
        /// </summary>
        private EventFilter _eventFilter = new EventFilter();

        EventFilter IItemWriter<Event, EventFilter>.Filter { get => _eventFilter; set => _eventFilter = value; }

        EventFilter IItemWriter<Event, EventFilter>.GetFilter() => _eventFilter;

        void IItemWriter<Event, EventFilter>.SetFilter(EventFilter value) => _eventFilter = value;

        private void Add(Event newItem)
        {
            // The global logger is read on each write, so a Log.Logger configured after this
            // writer was created is still used.
            ILogger logger = Log.Logger;
            // Details take precedence. Message is written only when Details is null, empty or
            // whitespace.
            if (string.IsNullOrWhiteSpace(newItem.Details))
            {
                logger.Write(newItem.ToLogEventLevel(), newItem.Message);
            }
            else
            {
                logger.Write(newItem.ToLogEventLevel(), newItem.Details);
            }
        }

        void IItemWriter<Event, EventFilter>.Add(Event newItem)
        {
            Add(newItem);
        }

        void IItemWriter<Event, EventFilter>.AddRange(Event[] newItems)
        {
            // Events are written one by one in array order, and a null array throws before any
            // write.
            foreach (var e in newItems)
            {
                Add(e);
            }

        }
    }
}
