// Stand-in for the outside execution framework's executable contracts, as the library
// implements and calls them.
using System;
using System.ComponentModel;
using NationalInstruments.Composition;

namespace NationalInstruments.ExecutionFramework
{
    /// <summary>Something compiled that a target can run.</summary>
    public interface IExecutable : INotifyPropertyChanged
    {
        /// <summary>When the executable was created.</summary>
        DateTime CreatedDate { get; }

        /// <summary>Raised after the reported execution state changed.</summary>
        event EventHandler<CurrentStateChangedEventArgs<ISimpleExecutionState>> CurrentSimpleExecutionStateChanged;

        /// <summary>Raised before the reported execution state changes.</summary>
        event EventHandler<CurrentStateChangedEventArgs<ISimpleExecutionState>> CurrentSimpleExecutionStateChanging;

        /// <summary>Raised when the execution reports an error.</summary>
        event EventHandler<ErrorReportedEventArgs> ErrorReported;

        /// <summary>The target the executable was assigned to, if it is an <see cref="IExecutionTarget"/>.</summary>
        IExecutionTarget ExecutionTarget { get; }

        /// <summary>The runtime target the executable was assigned to.</summary>
        IRuntimeExecutionTarget RuntimeExecutionTarget { get; }

        /// <summary>The reported execution state.</summary>
        ISimpleExecutionState CurrentSimpleExecutionState { get; }

        /// <summary>Whether the executable has been initialized.</summary>
        bool IsInitialized { get; }

        /// <summary>Whether the executable matches its unmodified source.</summary>
        bool MatchesUnmodifiedSource { get; }

        /// <summary>The component the executable was compiled into.</summary>
        string CompiledComponentName { get; }

        /// <summary>The name the executable was compiled under.</summary>
        string CompiledName { get; }

        /// <summary>The name the runtime knows the executable by.</summary>
        string RuntimeName { get; }
    }

    /// <summary>An executable that can be run on its own.</summary>
    public interface ITopLevelExecutable : IExecutable
    {
        /// <summary>Raised when a run ends.</summary>
        event EventHandler<ExecutionStoppedEventArgs> ExecutionStopped;

        /// <summary>The composition host of the executable's target.</summary>
        ICompositionHost Host { get; }

        /// <summary>Whether a top-level run is in progress (so StartRun would fail).</summary>
        bool IsRunInProgressAsTopLevel { get; }

        /// <summary>Stops the run.</summary>
        void Abort();

        /// <summary>Starts a run.</summary>
        void StartRun();
    }

    /// <summary>An executable with a front panel.</summary>
    public interface IPanelExecutable : IExecutable
    {
        /// <summary>The panel currently shown for the executable, or null.</summary>
        IRuntimePanel ActivePanel { get; }
    }

    /// <summary>A top-level executable with a front panel.</summary>
    public interface ITopLevelPanelExecutable : IPanelExecutable, ITopLevelExecutable
    {
    }

    /// <summary>The data of an executable.</summary>
    public interface IDataspace
    {
    }

    /// <summary>One data item of a dataspace, observable for changes.</summary>
    public interface IBindableData : INotifyPropertyChanged
    {
    }

    /// <summary>A cookie by which the engine refers to a registered .NET object.</summary>
    public enum DotNetReference
    {
    }

    /// <summary>What an executable offers to .NET code it calls.</summary>
    public interface IDotNetExecutionSupport
    {
        /// <summary>Registers an object with the engine and returns its cookie.</summary>
        DotNetReference RegisterDotNetObject(object toRegister);

        /// <summary>Releases a cookie returned by <see cref="RegisterDotNetObject"/>.</summary>
        void ReleaseDotNetReference(DotNetReference dotNetReference);

        /// <summary>Unflattens a flattened type and value (both Base64) to a managed value.</summary>
        object UnflattenToManagedData(string flattenedType, string flattenedValue);

        /// <summary>Reads a managed value of a flattened type (Base64) from engine memory.</summary>
        object UnflattenToManagedData(string type, IntPtr buffer);

        /// <summary>Copies a managed value of a flattened type (Base64) into new engine memory.</summary>
        IntPtr CopyToNativeBuffer(string type, object buffer);
    }

    /// <summary>One element of a call stack.</summary>
    public class CallStackRuntimeElement
    {
        /// <summary>The executable at this level, or null when it is not known.</summary>
        public ITopLevelExecutable CallStackFunction { get; set; }

        /// <summary>Identifies where this executable calls the next one down, or null.</summary>
        public string CallSiteRuntimeIdentifier { get; set; }
    }

    /// <summary>Identifies something deployed to a runtime.</summary>
    public interface IRuntimeEntityIdentity
    {
    }

    /// <summary>Something deployed to a runtime.</summary>
    public interface IDeployedPackage
    {
        /// <summary>The identity of what was deployed.</summary>
        IRuntimeEntityIdentity DeployedPackageIdentity { get; }
    }

    /// <summary>What a breakpoint or probe is attached to.</summary>
    public enum BreakObjectType
    {
        /// <summary>A node.</summary>
        Node = 0,

        /// <summary>A wire.</summary>
        Wire = 1,
    }
}
