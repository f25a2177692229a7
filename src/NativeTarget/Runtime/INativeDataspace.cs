using NationalInstruments.ExecutionFramework;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// A dataspace whose data lives in the native runtime.
    /// </summary>
    public interface INativeDataspace : IDataspace
    {
    }
}
