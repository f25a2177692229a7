using System;

using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;

namespace NationalInstruments.NativeTarget.Runtime
{
    public static class ExecutionStateExtensions
    {
        /// <summary>
        /// Converts a LabVIEW execution state into a DefaultExecutionState.
        /// </summary>
        /// <param name="execState">ExecutionState to check for flags in</param>
        /// <returns>DefaultExecutionState</returns>
        public static DefaultExecutionState ToDefaultExecutionState(this ExecutionState execState)
        {
            // The running flags are checked before Reserved and Idle, so a value that combines
            // them maps to Running. Only a suspended VI is reported as paused.
            if (execState.HasFlag(ExecutionState.viActive) || execState.HasFlag(ExecutionState.viRunning))
            {
                var isPaused = execState.HasFlag(ExecutionState.viSuspended);
                return new DefaultExecutionState(BriefExecutionState.Running, isPaused);
            }
            if (execState.HasFlag(ExecutionState.viReserved))
            {
                return DefaultExecutionState.Reserved;
            }
            if (execState.HasFlag(ExecutionState.viIdle))
            {
                return DefaultExecutionState.Idle;
            }
            // Only an exact viUnknown maps to Idle. Any other value without the flags above
            // throws.
            if (execState == ExecutionState.viUnknown)
            {
                return DefaultExecutionState.Idle;
            }
            throw new ArgumentException(LocalizationHelpers.NotLocalized("unknown execution state ") + execState);
        }
    }
}
