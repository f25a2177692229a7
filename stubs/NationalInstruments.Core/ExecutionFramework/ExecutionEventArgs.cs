// Stand-in for the outside execution framework's event arguments: each carries the data it was
// raised with.
using System;
using System.Globalization;

namespace NationalInstruments.ExecutionFramework
{
    /// <summary>An executable's state changed (or is about to change).</summary>
    /// <typeparam name="T">The kind of state.</typeparam>
    public class CurrentStateChangedEventArgs<T> : EventArgs
    {
        /// <summary>Creates the arguments.</summary>
        public CurrentStateChangedEventArgs(IExecutionTarget target, IExecutable executable, T oldState, T newState)
        {
            Target = target;
            Executable = executable;
            OldState = oldState;
            NewState = newState;
        }

        /// <summary>The executable's target, if it is an <see cref="IExecutionTarget"/>.</summary>
        public IExecutionTarget Target { get; }

        /// <summary>The executable whose state changed.</summary>
        public IExecutable Executable { get; }

        /// <summary>The state before the change.</summary>
        public T OldState { get; }

        /// <summary>The state after the change.</summary>
        public T NewState { get; }
    }

    /// <summary>An executable's detailed state changed, with the reason.</summary>
    public class DetailedExecutionStateChangedEventArgs : CurrentStateChangedEventArgs<DefaultExecutionState>
    {
        /// <summary>Creates the arguments.</summary>
        public DetailedExecutionStateChangedEventArgs(IExecutionTarget target, IExecutable executable, DefaultExecutionState oldState, DefaultExecutionState newState, ExecutionStateChangeReason reason)
            : base(target, executable, oldState, newState)
        {
            Reason = reason;
        }

        /// <summary>Why the state changed.</summary>
        public ExecutionStateChangeReason Reason { get; }
    }

    /// <summary>An executable stopped running.</summary>
    public class ExecutionStoppedEventArgs : EventArgs
    {
        /// <summary>Creates the arguments.</summary>
        public ExecutionStoppedEventArgs(IExecutable executable)
        {
            Executable = executable;
        }

        /// <summary>The executable that stopped.</summary>
        public IExecutable Executable { get; }
    }

    /// <summary>An error was reported by an execution.</summary>
    public class ErrorReportedEventArgs : EventArgs
    {
        /// <summary>Creates the arguments.</summary>
        /// <param name="topLevelFunction">The top-level executable that was running.</param>
        /// <param name="sourceFunction">The executable in which the error happened.</param>
        /// <param name="sourceId">Identifies the place in the source executable.</param>
        /// <param name="message">The error message.</param>
        public ErrorReportedEventArgs(ITopLevelExecutable topLevelFunction, ITopLevelExecutable sourceFunction, string sourceId, string message)
        {
            TopLevelFunction = topLevelFunction;
            SourceFunction = sourceFunction;
            SourceId = sourceId;
            Message = message;
        }

        /// <summary>The top-level executable that was running.</summary>
        public ITopLevelExecutable TopLevelFunction { get; }

        /// <summary>The executable in which the error happened.</summary>
        public ITopLevelExecutable SourceFunction { get; }

        /// <summary>Identifies the place in the source executable.</summary>
        public string SourceId { get; }

        /// <summary>The error message.</summary>
        public string Message { get; }

        /// <summary>Whether the error is running out of memory.</summary>
        public virtual bool IsOutOfMemoryError => false;

        /// <summary>Describes the error for display.</summary>
        public virtual string ToString(CultureInfo cultureInfo) =>
            string.Format(cultureInfo, "{0}: {1}", SourceFunction?.CompiledName ?? SourceId, Message);

        /// <inheritdoc />
        public override string ToString() => ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>The owner of a runtime panel changed.</summary>
    public class PanelOwnershipChangedEventArgs : EventArgs
    {
        /// <summary>Creates the arguments; either owner may be null.</summary>
        public PanelOwnershipChangedEventArgs(IRuntimePanelOwner oldOwner, IRuntimePanelOwner newOwner)
        {
            OldOwner = oldOwner;
            NewOwner = newOwner;
        }

        /// <summary>The owner before the change, or null.</summary>
        public IRuntimePanelOwner OldOwner { get; }

        /// <summary>The owner after the change, or null.</summary>
        public IRuntimePanelOwner NewOwner { get; }
    }
}
