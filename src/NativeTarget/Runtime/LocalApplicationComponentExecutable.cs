/*
 * Wraps an application built on the local machine so it can be launched through the top-level
 * executable interface. The constructor stores the path, names and target, and StartRun starts the
 * application as a separate process. Execution state never changes: the object always reports idle
 * and initialized. Its events accept handlers but never raise them.
 */
using NationalInstruments.Composition;
using NationalInstruments.ExecutionFramework;
using System;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// A simple component to run DLLs created by Native Components
    /// </summary>
    public class LocalApplicationComponentExecutable : ITopLevelExecutable
    {
        /// <summary>
        /// Passed unchanged to Process.Start in StartRun and not checked here.
        /// </summary>
        private readonly string _builtAppPath;

        /// <summary>
        /// Create a LocalApplicationComponentExecutable
        /// </summary>
        /// <param name="builtAppPath">The path to the built application.</param>
        /// <param name="editorName">The name of the active or singleton editor, or the prototype editor.</param>
        /// <param name="runtimeName">The name of the runtime.</param>
        /// <param name="executionTarget">The execution target.</param>
        public LocalApplicationComponentExecutable(string builtAppPath, string editorName, string runtimeName, IExecutionTarget executionTarget)
        {
            _builtAppPath = builtAppPath;
            CompiledName = editorName;
            RuntimeName = runtimeName;
            ExecutionTarget = executionTarget;
            // Taken from the local clock when this object is built, not from the built application
            // file.
            CreatedDate = DateTime.Now;
        }

        #region IExecutable Members
        /// <inheritdoc />
        public event EventHandler<CurrentStateChangedEventArgs<ISimpleExecutionState>> CurrentSimpleExecutionStateChanged
        {
            // Subscriptions are discarded, so handlers added here are never called; the other
            // empty event accessors below work the same way.
            add { }
            remove { }
        }

        /// <inheritdoc />
        public event EventHandler<CurrentStateChangedEventArgs<ISimpleExecutionState>> CurrentSimpleExecutionStateChanging
        {
            add { }
            remove { }
        }

        /// <inheritdoc />
        public string CompiledComponentName
        {
            get
            {
                // Recomputed from RuntimeName on every read instead of being stored.
                return RuntimeNameHelper.GetComponentNameFromRuntimeString(RuntimeName);
            }
        }

        /// <inheritdoc />
        public string CompiledName { get; }

        /// <inheritdoc />
        public DateTime CreatedDate { get; }

        /// <inheritdoc />
        public ISimpleExecutionState CurrentSimpleExecutionState
        {
            // Fixed at idle because the started process is not monitored, so StartRun has no
            // effect on it.
            get { return DefaultExecutionState.Idle; }
        }

        /// <inheritdoc />
        public event EventHandler<ErrorReportedEventArgs> ErrorReported
        {
            add { }
            remove { }
        }

        /// <inheritdoc />
        public IExecutionTarget ExecutionTarget { get; }
        
        /// <inheritdoc />
        public IRuntimeExecutionTarget RuntimeExecutionTarget
        {
            // Returns the same object as ExecutionTarget, seen as a runtime target.
            get { return ExecutionTarget; }
        }

        /// <inheritdoc />
        public ICompositionHost Host
        {
            // Throws NullReferenceException if the constructor was given a null target.
            get { return ExecutionTarget.Host; }
        }

        /// <inheritdoc />
        public bool IsInitialized
        {
            get { return true; }
        }

        /// <inheritdoc />
        public bool IsRunInProgressAsTopLevel
        {
            // Stays false even after StartRun, because the started process is not tracked.
            get { return false; }
        }


        /// <inheritdoc />
        public bool MatchesUnmodifiedSource
        {
            get { return true; }
        }

        /// <inheritdoc />
        public string RuntimeName { get; }

        /// <inheritdoc />
        public event EventHandler<ExecutionStoppedEventArgs> ExecutionStopped
        {
            add { }
            remove { }
        }

        #endregion
        
        #region ITopLevelExecutable Members
        /// <inheritdoc />
        public void Abort()
        {
            // Callers must handle this exception, because no handle to the started process is kept
            // that could stop it.
            throw new NotSupportedException("Aborting a local application is not supported.");
        }

        /// <inheritdoc />
        public void StartRun()
        {
            // Starts the file at the stored path as a new process and returns without waiting for
            // it; each call starts another process.
            System.Diagnostics.Process.Start(_builtAppPath);
        }

        #endregion

        /// <inheritdoc />
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add { }
            remove { }
        }
    }
}
