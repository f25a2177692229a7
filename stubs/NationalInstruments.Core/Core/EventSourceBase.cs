// Stand-in for the outside framework's event tracing base and the MEF contract by which event
// sources are made known to the host.
using System.Diagnostics.Tracing;

namespace NationalInstruments.Core
{
    /// <summary>Base of the framework's event sources.</summary>
    public abstract class EventSourceBase : EventSource
    {
        /// <summary>Creates the event source.</summary>
        protected EventSourceBase()
        {
        }
    }

    /// <summary>A part (MEF export) that makes an event source known.</summary>
    public interface IEventSourceProvider
    {
        /// <summary>The event source.</summary>
        EventSource EventSource { get; }
    }
}
