using System;
using NationalInstruments.ExecutionFramework;

namespace NationalInstruments.Restricted.NativeTarget.Runtime
{
    /// <summary>
    ///     Arguments of an event that signals that an executable has been created.
    ///     You need to use this class to read the value of the property.
    /// </summary>
    public class ExecutableCreatedEventArgs : EventArgs
    {
        /// <summary>
        ///     Gets the executable of which creation triggered this event.
        /// </summary>
        public ITopLevelExecutable Executable { get; }

        /// <summary>
        ///     Gets whether the new executable is a clone of an existing executable.
        /// </summary>
        public bool IsClone { get; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ExecutableCreatedEventArgs" /> class
        ///     that contains information about a newly created executable.
        /// </summary>
        /// <param name="executable">
        ///     A topmost executable that was created or that was cloned.
        /// </param>
        /// <param name="isClone">
        ///     Indicates if the executable was cloned or created.
        /// </param>
        public ExecutableCreatedEventArgs(ITopLevelExecutable executable, bool isClone)
        {
            // Both values are stored as passed, with no null or consistency check, so IsClone
            // reflects only what the raiser reported and Executable can be null.
            Executable = executable;
            IsClone = isClone;
        }
    }
}
