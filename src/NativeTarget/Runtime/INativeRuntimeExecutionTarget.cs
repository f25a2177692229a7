using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime.Marshaling;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using System.Threading.Tasks;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    ///     The NativeExecutionUnit exposes information about the execution and execution unit target.
    /// </summary>
    public interface INativeRuntimeExecutionTarget
        : IRuntimeExecutionTarget, IProvideTargetTypeSerializer, IProvideApplicationReference
    {
        /// <summary>
        ///     Retrieve a <see cref="NativeTopLevelPanelExecutable" /> from an <see cref="NativeExecutableId" />. Create
        ///     if not already available. Thread-synchronous operation.
        /// </summary>
        /// <remarks>
        ///     This will load the native execution if it is not already loaded.
        /// </remarks>
        /// <param name="marshallableExecutableId"> Identifier of the executable </param>
        /// <returns>A NativeExecutable or null if failurer</returns>
        [System.Obsolete("Use TryGetOrCreateNativeExecutableSynchronous instead.")]
        NativeTopLevelPanelExecutable GetOrCreateNativeExecutable(MarshallableExecutableId marshallableExecutableId);

        /// <summary>
        ///     Retrieve a <see cref="NativeTopLevelPanelExecutable" /> from an <see cref="NativeExecutableId" />. Create
        ///     if not already available. Thread-synchronous operation.
        /// </summary>
        /// <remarks>
        ///     This will load the native execution if it is not already loaded.
        /// </remarks>
        /// <param name="nativeExecutableId"> Identifier of the executable </param>
        /// <returns>A NativeExecutable or null if failurer</returns>
        [System.Obsolete("Use TryGetOrCreateNativeExecutableSynchronous instead.")]
        NativeTopLevelPanelExecutable GetOrCreateNativeExecutable(NativeExecutableId nativeExecutableId);

        /// <summary>
        ///     Retrieve a <see cref="NativeTopLevelPanelExecutable" /> from an <see cref="NativeExecutableId" />. Create
        ///     if not already available. Thread-synchronous operation.
        /// </summary>
        /// <remarks>
        ///     This will load the native execution if it is not already loaded.
        /// </remarks>
        /// <param name="nativeExecutableId"> Identifier of the executable </param>
        /// <returns>A NativeExecutable or null if failurer</returns>
        NativeTopLevelPanelExecutable GetOrCreateNativeExecutableSynchronous(NativeExecutableId nativeExecutableId);

        /// <summary>
        ///     Retrieve an existing a <see cref="NativeTopLevelPanelExecutable" /> from an <see cref="NativeExecutableId" />. 
        ///     Does not create the exeuctable if it is currently not available. 
        ///     Thread-synchronous operation.
        ///     Does not call back into LabVIEW! This locks native state, and callbacks
        ///     into LabVIEW code may result in deadlock if they try to make reentrant calls
        ///     back into our native DLL.
        ///     This call will not attempt to load the source library. It will fail unless it can retrieve the
        ///     executable from runtime data or spin off a clone.
        ///     If you spin off a clone, this call will change the clone number of the given executable ID object.
        /// </summary>
        /// <param name="nativeExecutableId">   Identifier of the executable </param>
        /// <returns>   Either the executable with the specified <paramref name="nativeExecutableId"/>, or <c>null</c> if
        ///             no executable is available. </returns>
        NativeTopLevelPanelExecutable TryGetOrCreateNativeExecutableSynchronous(NativeExecutableId nativeExecutableId);

        /// <summary>
        ///     Retrieve an existing a <see cref="NativeTopLevelPanelExecutable" /> from an <see cref="NativeExecutableId" />. 
        ///     Does not create the exeuctable if it is currently not available. 
        ///     Thread-synchronous operation.
        ///     Does not call back into LabVIEW! This locks native state, and callbacks
        ///     into LabVIEW code may result in deadlock if they try to make reentrant calls
        ///     back into our native DLL.
        ///     This call will not attempt to load the source library. It will fail unless it can retrieve the
        ///     executable from runtime data or spin off a clone.
        ///     If you spin off a clone, this call will change the clone number of the given executable ID object.
        /// </summary>
        /// <param name="marshallableExecutableId">   Identifier of the executable </param>
        /// <returns>   Either the executable with the specified <paramref name="marshallableExecutableId"/>, or <c>null</c> if
        ///             no executable is available. </returns>
        NativeTopLevelPanelExecutable TryGetOrCreateNativeExecutableSynchronous(MarshallableExecutableId marshallableExecutableId);

        /// <summary>
        ///     Retrieves the Binary Dll's LVContext.
        /// </summary>
        /// <returns>
        ///     Handle to the LV Context in the Binary Dll.
        /// </returns>
        NativeLVContext LVContext { get; }

        /// <summary>
        ///     The marshaling operator.
        /// </summary>
        NativeMarshal Marshaler { get; }

        /// <summary>
        ///     Retrieve a NativeExecutable from an NativeExecutableId. Create if not already
        ///     available
        /// </summary>
        /// <param name="nativeExecutableId"> Identifier of the executable </param>
        /// <returns> A NativeExecutable or null if failurer</returns>
        [System.Obsolete("Use TryGetOrCreateNativeExecutableSynchronous or TryGetNativeExecutable instead.")]
        NativeTopLevelPanelExecutable DeprecatedGetNativeExecutable(NativeExecutableId nativeExecutableId);

        /// <summary>
        ///     Asynchronously retrieve a NativeExecutable from an NativeExecutableId. Create if not already
        ///     available
        /// </summary>
        /// <param name="nativeExecutableId"> Identifier of the executable </param>
        /// <returns> A NativeExecutable or null if failurer</returns>
        Task<NativeTopLevelPanelExecutable> GetOrCreateNativeExecutableAsync(NativeExecutableId nativeExecutableId);
    }
}
