using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
   internal static partial class ScalarDataCopiers
   {
      /// <summary>
      /// Reads a native string: nativeData holds a handle to a 4-byte length followed by that many
      /// bytes of UTF-8. A null handle reads as the empty string.
      /// </summary>
      public static unsafe string ReadString( void* nativeData, object oldData )
      {
         IntPtr handle = *(IntPtr*)nativeData;
         if (handle == IntPtr.Zero)
         {
            return string.Empty;
         }
         byte* text = *(byte**)handle;
         return Encoding.UTF8.GetString( text + SizeOfStringLengthField, *(int*)text );
      }

      /// <summary>
      /// Writes a string (null writes the empty string) into the native string whose handle the
      /// buffer holds, reusing the handle when it is large enough.
      /// </summary>
      public static unsafe void WriteString( NativeMarshal marshaler, void* buffer, object data )
      {
         byte[] bytes = Encoding.UTF8.GetBytes( (string)data ?? string.Empty );
         var size = (UIntPtr)(SizeOfStringLengthField + bytes.Length);
         IntPtr* handlePlace = (IntPtr*)buffer;
         if (*handlePlace != IntPtr.Zero && marshaler.InteropLibrary.DSGetHandleSize( *handlePlace ).ToUInt64() < size.ToUInt64())
         {
            marshaler.InteropLibrary.DSDisposeHandle( *handlePlace );
            *handlePlace = IntPtr.Zero;
         }
         if (*handlePlace == IntPtr.Zero)
         {
            *handlePlace = marshaler.InteropLibrary.DSNewHandle( size );
         }
         byte* text = *(byte**)*handlePlace;
         *(int*)text = bytes.Length;
         Marshal.Copy( bytes, 0, (IntPtr)(text + SizeOfStringLengthField), bytes.Length );
      }
   }
}
