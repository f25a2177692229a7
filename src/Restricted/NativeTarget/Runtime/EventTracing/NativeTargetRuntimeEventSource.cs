using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime;
using System;
using System.Diagnostics.Tracing;

namespace NationalInstruments.Restricted.NativeTarget.Runtime.EventTracing
{
    /// <summary> Native Target Runtime information for Event logging. </summary>
    [EventSource(Name = "NI-NativeTargetRuntime")]
    internal sealed class NativeTargetRuntimeEventSource : EventSourceBase
    {
        /// <summary>
        /// Lazy's default thread-safe mode makes concurrent first calls to Log share one instance;
        /// the private constructor keeps it the only one.
        /// </summary>
        private static readonly Lazy<NativeTargetRuntimeEventSource> _log =
            new Lazy<NativeTargetRuntimeEventSource>(() => new NativeTargetRuntimeEventSource());

        /// <summary> Instance of a NativeTargetRuntime Event Source. </summary>
        public static NativeTargetRuntimeEventSource Log => _log.Value;

        /// <summary> Keywords for Event Source. </summary>
        public static class Keywords
        {
            ///<summary>Fill Object Lifetime Keyword (or Group)</summary>
            public const EventKeywords ObjectLifetime = (EventKeywords)1L;

            ///<summary>Fill Execution Keyword (or Group)</summary>
            public const EventKeywords Execution = (EventKeywords)2L;
        }

        /// <summary> Native Target Runtime Event Source Constructor. </summary>
        private NativeTargetRuntimeEventSource()
        {
        }

        #region Event 1

        /// <summary> Log the disposal of the native executable .  </summary>
        /// <param name="nativeExecutable"> The executable currently being disposed. </param>
        [NonEvent]
        public void NativeExecutableDispose(NativeExecutable nativeExecutable)
        {
            // Checking IsEnabled first skips reading CompiledName and calling WriteEvent when no
            // listener wants ObjectLifetime events at Informational level.
            if (IsEnabled(EventLevel.Informational, Keywords.ObjectLifetime))
            {
                NativeExecutableDispose(nativeExecutable.CompiledName);
            }
        }

        /// <summary> Log the disposal of the native executable .  </summary>
        [Event(1, Message = "The NativeExecutable \"{0}\" is Disposed.", Level = EventLevel.Informational, Keywords = Keywords.ObjectLifetime)]
        private void NativeExecutableDispose(string compiledName)
        {
            // As EventSource requires, the id passed to WriteEvent matches the Event attribute's
            // id, and the arguments follow the method's parameters in order.
            WriteEvent(1, compiledName);
        }

        #endregion Event 1

        #region Event 2

        /// <summary> Log the setting of the native executable execution state .  </summary>
        /// <param name="executableName"> The name of the executable currently being modified. </param>
        /// <param name="oldState"> The old Execution State. </param>
        /// <param name="newState"> The new Execution State. </param>
        /// <param name="reason"> The reason for the change. </param>
        [NonEvent]
        public void NativeExecutableSetCurrentState(string executableName,
                                                       DefaultExecutionState oldState,
                                                       DefaultExecutionState newState,
                                                       ExecutionStateChangeReason reason)
        {
            // The three enum-to-string conversions happen only when enabled; an undefined enum
            // value prints as its number.
            if (IsEnabled(EventLevel.Informational, Keywords.Execution))
            {
                NativeExecutableSetCurrentState(executableName,
                                                oldState.ToString(),
                                                newState.ToString(),
                                                reason.ToString());
            }
        }

        /// <summary> Log the setting of the native executable execution state .  </summary>
        [Event(2, Message = "The NativeExecutable \"{0}\" ExecutionState changed from \"{1}\" to \"{2}\" (reason: \"{3}\").",
         Level = EventLevel.Informational, Keywords = Keywords.Execution)]
        private void NativeExecutableSetCurrentState(string executableName,
                                                        string oldState,
                                                        string newState,
                                                        string reason)
        {
            // Same rule with id 2; the four strings fill {0} to {3} of the Message in this order.
            WriteEvent(2,
                       executableName,
                       oldState,
                       newState,
                       reason);
        }

        #endregion
    }

    /// <summary> NativeTarget Runtime Event Source Provider. </summary>
    [System.ComponentModel.Composition.Export(typeof(IEventSourceProvider))]
    [System.ComponentModel.Composition.PartMetadata("RootContainer", "")]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    public class NativeTargetRuntimeEventSourceProvider : IEventSourceProvider
    {
        /// <summary>Gets the event source.</summary>
        public EventSource EventSource => NativeTargetRuntimeEventSource.Log;
    }
}
