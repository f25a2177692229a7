using System.Collections.Generic;
using NationalInstruments.Restricted.NativeTarget.Runtime;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Takes the executables out of an execution target's map into the given list.
    /// </summary>
    public delegate void ExecutionVIMapDisposer(Dictionary<NativeExecutableId, NativeTopLevelPanelExecutable> map, List<NativeTopLevelPanelExecutable> outList);

    /// <summary>
    /// Reads or writes a value of type T at an unmanaged data address.
    /// </summary>
    public unsafe delegate void UnmanagedDataAccessor<T>(byte* data, T value);

    /// <summary>
    /// Holds the data object that unmanaged bindable data hands out.
    /// </summary>
    public class UnmanagedDataWrapper
    {
        /// <summary>The wrapped data.</summary>
        public object Data { get; set; }
    }
}
