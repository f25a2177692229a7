/*
 * Converts managed strings into native LStrHandles that hold UTF-8 bytes behind a length prefix,
 * for use as a custom marshaler. Only the managed-to-native direction works, and handles it
 * creates are freed through CleanUpNativeData.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Class to marshal strings between managed code and LabView LStrHandles. This is used instead of
    /// an ANSI string to LStrHandle marshaler because that one only creates an LStrHandle
    /// with one byte per character, destroying any encoding.
    /// </summary>
    public class Utf8LStrHandleMarshaler : ICustomMarshaler
    {
        /// <summary>
        /// A single shared instance is used, and the cookie passed to GetInstance is ignored.
        /// </summary>
        private static readonly Utf8LStrHandleMarshaler _singleton = new Utf8LStrHandleMarshaler();
        
        public static ICustomMarshaler GetInstance(string unusedCookie)
        {
            return _singleton;
        }
        
        public void CleanUpManagedData(object managedData)
        {
            throw new NotSupportedException("Cleaning up managed data is not supported.");
        }
        
        public void CleanUpNativeData(IntPtr nativeStringHandle)
        {
            // Frees a handle allocated by MarshalManagedToNative.
            NativeRuntimeExecutionLibrary.Instance.DSDisposeHandle(nativeStringHandle);
        }
        
        public int GetNativeDataSize()
        {
            // The native value is a single handle, so its size is one pointer.
            return Marshal.SizeOf<IntPtr>();
        }
        
        public IntPtr MarshalManagedToNative(object managedData)
        {
            // If the argument is not a string, this gives null, and GetByteCount then throws
            // ArgumentNullException.
            var managedUnicodeString = managedData as string;
            var utf8Encode = Encoding.UTF8;
            // Counts bytes, not characters: for example, "é" is one char but two UTF-8 bytes.
            var numberOfBytes = utf8Encode.GetByteCount(managedUnicodeString);
            var lengthFieldSize = Marshal.SizeOf(typeof(int));
            // Makes room for a 4-byte length prefix followed by the bytes, so "é" needs 4 + 2 = 6
            // bytes.
            var nativeHandle = NativeRuntimeExecutionLibrary.Instance.DSNewHandle((UIntPtr)(lengthFieldSize + numberOfBytes));
            // The handle points to a pointer to the string block, so it is dereferenced once
            // before anything is written.
            var nativeString = Marshal.ReadIntPtr(nativeHandle);
            // The prefix holds the byte count, and no terminating zero is written after the bytes.
            Marshal.WriteInt32(nativeString, numberOfBytes);
            Marshal.Copy(utf8Encode.GetBytes(managedUnicodeString), 0, nativeString + lengthFieldSize, numberOfBytes);
            
            return nativeHandle;
        }
        
        public object MarshalNativeToManaged(IntPtr nativeDataPointer)
        {
            throw new NotSupportedException("Marshaling from native to managed data is not supported.");
        }
        
    }
}
