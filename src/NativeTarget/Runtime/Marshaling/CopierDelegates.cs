using System;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// Reads a value of one native type from native memory; currentData is the value the reader
    /// may fill in place instead of creating a new one (or null).
    /// </summary>
    public unsafe delegate object BufferToDataCopier(void* buffer, object currentData);

    /// <summary>
    /// Writes a value of one native type to native memory.
    /// </summary>
    public unsafe delegate void DataToBufferCopier(void* buffer, object data);

    /// <summary>
    /// Reads a value from native data by custom means.
    /// </summary>
    public delegate object BufferToRawDataCopier(IntPtr data);
}
