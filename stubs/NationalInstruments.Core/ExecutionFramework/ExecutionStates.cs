// Stand-in for the outside execution framework's execution states: what a running executable
// reports (idle, reserved by a caller, running, paused) and the checks made on it.
using System;

namespace NationalInstruments.ExecutionFramework
{
    /// <summary>
    /// The brief state of an executable. The values are the engine's: the state-changed callback
    /// delivers them as integers that are cast to this type.
    /// </summary>
    public enum BriefExecutionState
    {
        /// <summary>Not running and not reserved.</summary>
        Idle = 0,

        /// <summary>Reserved for use as a subVI by a running caller, not running itself.</summary>
        Reserved = 1,

        /// <summary>Running.</summary>
        Running = 2,
    }

    /// <summary>
    /// Why an execution state changed. The values are the engine's: the state-changed callback
    /// delivers them as integers that are cast to this type.
    /// </summary>
    public enum ExecutionStateChangeReason
    {
        /// <summary>No particular reason was given.</summary>
        Unspecified = 0,

        /// <summary>A breakpoint was hit or released (pausing or resuming).</summary>
        VIBreakpointChanged = 1,
    }

    /// <summary>The execution state that an executable reports to its observers.</summary>
    public interface ISimpleExecutionState
    {
        /// <summary>The brief state.</summary>
        BriefExecutionState BriefState { get; }

        /// <summary>Whether execution is paused (only meaningful while running).</summary>
        bool IsPaused { get; }
    }

    /// <summary>An execution state: a brief state and whether execution is paused. Immutable, compared by value.</summary>
    public sealed class DefaultExecutionState : ISimpleExecutionState, IEquatable<DefaultExecutionState>
    {
        /// <summary>Creates the state.</summary>
        public DefaultExecutionState(BriefExecutionState state, bool isPaused)
        {
            BriefState = state;
            IsPaused = isPaused;
        }

        /// <summary>Idle.</summary>
        public static DefaultExecutionState Idle { get; } = new DefaultExecutionState(BriefExecutionState.Idle, false);

        /// <summary>Reserved by a caller, not running.</summary>
        public static DefaultExecutionState Reserved { get; } = new DefaultExecutionState(BriefExecutionState.Reserved, false);

        /// <summary>Running, not paused.</summary>
        public static DefaultExecutionState Running { get; } = new DefaultExecutionState(BriefExecutionState.Running, false);

        /// <inheritdoc />
        public BriefExecutionState BriefState { get; }

        /// <inheritdoc />
        public bool IsPaused { get; }

        /// <inheritdoc />
        public bool Equals(DefaultExecutionState other) =>
            other is object && BriefState == other.BriefState && IsPaused == other.IsPaused;

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as DefaultExecutionState);

        /// <inheritdoc />
        public override int GetHashCode() => ((int)BriefState << 1) | (IsPaused ? 1 : 0);

        /// <inheritdoc />
        public override string ToString() => IsPaused ? BriefState + " (paused)" : BriefState.ToString();
    }

    /// <summary>Checks on execution states.</summary>
    public static class DefaultExecutionStateExtensions
    {
        /// <summary>Not running and not reserved.</summary>
        public static bool IsIdle(this ISimpleExecutionState state) => state.BriefState == BriefExecutionState.Idle;

        /// <summary>Reserved: held by a caller or running (a running executable is reserved too).</summary>
        public static bool IsReserved(this ISimpleExecutionState state) =>
            state.BriefState == BriefExecutionState.Reserved || state.BriefState == BriefExecutionState.Running;

        /// <summary>Reserved by a caller but not running itself.</summary>
        public static bool IsReservedButNotRunning(this ISimpleExecutionState state) => state.BriefState == BriefExecutionState.Reserved;

        /// <summary>Running, paused or not.</summary>
        public static bool IsRunning(this ISimpleExecutionState state) => state.BriefState == BriefExecutionState.Running;

        /// <summary>Running and not paused.</summary>
        public static bool IsRunningAndNotPaused(this ISimpleExecutionState state) => state.IsRunning() && !state.IsPaused;

        /// <summary>Running but paused.</summary>
        public static bool IsRunningButPaused(this ISimpleExecutionState state) => state.IsRunning() && state.IsPaused;

        /// <summary>Running on its own (as a top-level run), not paused.</summary>
        public static bool IsRunningTopLevel(this ISimpleExecutionState state) => state.IsRunningAndNotPaused();
    }

    /// <summary>Compares execution states as observers see them.</summary>
    public static class EasySimpleExecutionStateEquality
    {
        /// <summary>True when both states report the same brief state and pause (two nulls are the same).</summary>
        public static bool ReportsSameExecutionState(ISimpleExecutionState a, ISimpleExecutionState b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            return a.BriefState == b.BriefState && a.IsPaused == b.IsPaused;
        }
    }
}
