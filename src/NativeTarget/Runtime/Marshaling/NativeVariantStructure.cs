using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// Layout of one native VARIANT: the variant type, three reserved 16-bit words and the data
    /// union, which is two pointers wide (the widest member is a record: a data pointer and a
    /// record-info pointer). Its marshaled size is therefore the size of one native VARIANT: 16
    /// bytes in a 32-bit process, 24 bytes in a 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeVariantStructure
    {
        /// <summary>
        /// The variant type (VT_*).
        /// </summary>
        public ushort VariantType;

        /// <summary>
        /// Reserved.
        /// </summary>
        public ushort Reserved1;

        /// <summary>
        /// Reserved.
        /// </summary>
        public ushort Reserved2;

        /// <summary>
        /// Reserved.
        /// </summary>
        public ushort Reserved3;

        /// <summary>
        /// First pointer-sized word of the data union: for VT_DISPATCH and VT_UNKNOWN, the
        /// interface pointer itself.
        /// </summary>
        public IntPtr Data1;

        /// <summary>
        /// Second pointer-sized word of the data union (the record-info pointer of VT_RECORD).
        /// </summary>
        public IntPtr Data2;
    }
}
