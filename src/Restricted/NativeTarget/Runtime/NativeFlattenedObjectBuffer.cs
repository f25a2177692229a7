using System;
using NationalInstruments.NativeTarget.Runtime;

namespace NationalInstruments.Restricted.NativeTarget.Runtime
{
    ///<summary>Represents a Native Flattened Object Buffer.</summary>
    public struct NativeFlattenedObjectBuffer : IEquatable<NativeFlattenedObjectBuffer>
    {
        /// <summary>
        /// Not readonly because DisposeHandle clears it.
        /// </summary>
        private IntPtr _handle;

        /// <summary>Gets the pointer to a native streaming buffer containing flattened object data.</summary>
        /// <returns>A pointer to a native streaming buffer.</returns>
        public IntPtr Value => _handle;

        ///<summary>Constructor.</summary>
        ///<param name="handle">Pointer where the data is stored.</param> 
        internal NativeFlattenedObjectBuffer(IntPtr handle)
        {
            _handle = handle;
        }

        ///<summary>Disposes the native handle.</summary>
        ///<param name="nativeDataLibrary">LabVIEW Native DataLibrary</param> 
        public void DisposeHandle(NativeDataLibrary nativeDataLibrary)
        {
            // A zero handle is skipped, so a second DisposeHandle on the same instance frees
            // nothing.
            if (_handle != IntPtr.Zero)
            {
                nativeDataLibrary.DSDisposeHandle(_handle);
            }

            // Only this copy is cleared: as a struct, any copy made earlier still holds the old
            // pointer and would pass it to DSDisposeHandle again, so exactly one copy may dispose.
            _handle = IntPtr.Zero;
        }

        #region IEquatable<NativeFlattenedObjectBuffer>

        /// <summary>Compares this instance against another.</summary>
        /// <param name="other">NativeFlattenedObjectHandle to compare</param>
        /// <returns>Non-zero if the two refer to the same underlying object</returns>
        public bool Equals(NativeFlattenedObjectBuffer other)
        {
            // Identity is the pointer address alone; two disposed or default buffers, both zero,
            // are equal.
            return Value == other.Value;
        }

        #endregion

        ///<summary>Equality Compare</summary>
        ///<param name="lhs">NativeFlattenedObjectBuffer on the Left</param>
        ///<param name="rhs">NativeFlattenedObjectBuffer on the Right</param>
        ///<returns>Bool representing equality between two buffers.</returns>
        public static bool operator ==(NativeFlattenedObjectBuffer lhs, NativeFlattenedObjectBuffer rhs)
        {
            return lhs.Equals(rhs);
        }

        ///<summary>Not Equality Compare</summary>
        ///<param name="lhs">NativeFlattenedObjectBuffer on the Left</param>
        ///<param name="rhs">NativeFlattenedObjectBuffer on the Right</param>
        ///<returns>Bool representing inequality between two buffers.</returns>
        public static bool operator !=(NativeFlattenedObjectBuffer lhs, NativeFlattenedObjectBuffer rhs)
        {
            return !(lhs == rhs);
        }

        ///<summary>Object Equality Comparison.</summary>
        ///<param name="obj">Object to compare to.</param>
        ///<returns>True if object is equal to this one.</returns>
        public override bool Equals(object obj)
        {
            return (obj != null)
                && obj is NativeFlattenedObjectBuffer
                && Equals((NativeFlattenedObjectBuffer)obj);
        }

        ///<summary>Gets the hash code for this object.</summary>
        ///<returns>Hash code.</returns>
        public override int GetHashCode()
        {
            // Hashes the same pointer Equals compares.
            return Value.GetHashCode();
        }
    }
}
