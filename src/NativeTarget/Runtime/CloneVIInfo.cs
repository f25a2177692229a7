using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Native record that NCGGetAllClones returns for each clone of a reentrant VI.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CloneVIInfo
    {
        /// <summary>The clone's VI reference.</summary>
        public VIReference VIReference;

        /// <summary>The clone number.</summary>
        public int CloneNumber;
    }
}
