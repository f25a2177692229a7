using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// The ActiveX variant held by an external-data item, as it is exchanged with the native
    /// runtime through <see cref="NativeDataLibrary.GetActiveXVariantInformation"/> and
    /// <see cref="NativeDataLibrary.SetActiveXVariantInformation"/>.
    /// </summary>
    /// <remarks>
    /// The layout is the native record's: a 32-bit variant type followed by a pointer to one
    /// native VARIANT (the pointer is aligned to its own size, so on 64-bit the record is 16
    /// bytes). The VARIANT block lives in COM task memory: the block the runtime returns is owned
    /// by the caller (ActiveXVariantInformation frees it with Marshal.FreeCoTaskMem), and the block
    /// the caller passes in stays the caller's, the runtime copying what it needs before it returns.
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
    public struct ActiveXVariantInformationStruct
    {
        /// <summary>
        /// The variant type (VT_*) of the variant.
        /// </summary>
        public VarEnum ActiveXVariantType;

        /// <summary>
        /// Pointer to a native VARIANT in COM task memory, or IntPtr.Zero.
        /// </summary>
        public IntPtr VariantDataPointer;
    }
}
