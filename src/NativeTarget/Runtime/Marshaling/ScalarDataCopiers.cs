using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Numerics;

using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.ExecutionFramework;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
   /// <summary>
   /// Static class containing data copiers for scalar data.
   /// </summary>
   internal static partial class ScalarDataCopiers
   {
      /// <summary>
      /// Native strings carry their length in an int prefix, so this many bytes sit ahead of the
      /// characters.
      /// </summary>
      private const int SizeOfStringLengthField = sizeof(int);

      /// <summary>
      /// Creates a <see cref="BufferToDataCopier"/> used to extract a fixed-point value from a buffer.
      /// </summary>
      /// <param name="marshaler">The marshaler that will contain this copier.</param>
      /// <param name="type">The type of this fixed-point value.</param>
      /// <returns>The new <see cref="BufferToDataCopier"/>.</returns>
      public static unsafe BufferToDataCopier CreateComplexFixedPointReader(
         NativeMarshal marshaler,
         NativeDataType type )
      {
         // The fixed-point info is fetched once when the copier is built, so each call only
         // decodes bits.
         NativeDataLibrary.FixedPointInfo fxpInfo = marshaler.InteropLibrary.GetFixedPointInfo( type );

         return ( buffer, currentData ) =>
         {
            // A complex fixed-point value is two consecutive 64-bit words: the real part at index
            // 0, then the imaginary part at index 1.
            ulong* wordPtr = (ulong*)buffer;
            // RightBits gives the count of fractional bits, so a raw word of 0x180 with 8 right
            // bits decodes to 1.5.
            Number real = Number.Create( wordPtr[0], fxpInfo.IsSigned, (int)fxpInfo.RightBits );
            Number imag = Number.Create( wordPtr[1], fxpInfo.IsSigned, (int)fxpInfo.RightBits );
            return ComplexNumber.Create( real, imag );
         };
      }

      /// <summary>
      /// Creates a <see cref="DataToBufferCopier"/> used to store a fixed-point value to a buffer.
      /// </summary>
      /// <param name="marshaler">The marshaler that will contain this copier.</param>
      /// <param name="type">The type of this fixed-point value.</param>
      /// <returns>The new <see cref="DataToBufferCopier"/>.</returns>
      public static unsafe DataToBufferCopier CreateComplexFixedPointWriter(
         NativeMarshal marshaler,
         NativeDataType type )
      {
         NativeDataLibrary.FixedPointInfo fxpInfo = marshaler.InteropLibrary.GetFixedPointInfo( type );

         return ( buffer, data ) =>
         {
            // This cast throws if data is not a ComplexNumber; null is not handled here.
            ComplexNumber cn = (ComplexNumber)data;
            ulong* wordPtr = (ulong*)buffer;
            // Both parts are written with the same signedness and scaling that the reader uses, so
            // a write followed by a read keeps the value.
            wordPtr[0] = Numbers.GetFixedPointNativeRepresentation( cn.Real, fxpInfo.IsSigned, (int)fxpInfo.RightBits );
            wordPtr[1] = Numbers.GetFixedPointNativeRepresentation( cn.Imaginary, fxpInfo.IsSigned, (int)fxpInfo.RightBits );
         };
      }

      /// <summary>
      /// The reference and index are unused here; the signature matches copiers that do need them.
      /// </summary>
      public static unsafe string ReadString(VIReference viReference, int dataIndex, byte* nativeData, object oldData)
      {
         // The viReference is not necessary in raw managed code, but is still needed by another copier
         return ReadString(nativeData, oldData);
      }

      public static unsafe NIPath ReadPath(NativeMarshal marshaler, VIReference viReference, int dataIndex, byte* nativeData, object oldData)
      {
         // The viReference is not necessary in raw managed code, but is still needed by another copier
         return ReadPath(marshaler, nativeData, oldData);
      }

      public static unsafe NIPath ReadPath(NativeMarshal marshaler, void* buffer, object currentData)
      {
         NativeDataLibrary.NativePathType nativePathType;
         string[] components;
         // The runtime splits the path into its kind and its components; components are read only
         // for real path kinds.
         marshaler.InteropLibrary.ReadNativePath((IntPtr)buffer, out nativePathType, out components);
         switch (nativePathType)
         {
            case NativeDataLibrary.NativePathType.NotAPath:
               // A native "not a path" value becomes null, and WritePath writes null back as
               // NotAPath.
               return null;

            case NativeDataLibrary.NativePathType.AbsolutePath:
               return new NIPath(NIPathType.Absolute, components);

            case NativeDataLibrary.NativePathType.RelativePath:
               // An empty component means something different in .NET and LabVIEW. We have to replace it with a ".." 
               for (int i = 0; i < components.Length; i++)
               {
                  // The runtime uses an empty component to mean the parent folder, so it becomes
                  // ".." on the managed side.
                  if (string.IsNullOrEmpty(components[i]))
                  {
                     components[i] = "..";
                  }
               }

               return new NIPath(NIPathType.Relative, components);

            case NativeDataLibrary.NativePathType.UncPath:
               // Remove the unneeded slashes
               components[0] = components[0].Substring(1);
               // UNC paths have no managed type of their own and are kept as absolute paths.
               return new NIPath(NIPathType.Absolute, components);

            default:
               throw new NotSupportedException("Unsupported path type: " + nativePathType);
         }
      }

      public static unsafe void WritePath(
         NativeMarshal marshaler, 
         void* buffer,
         object data)
      {
         NativeDataLibrary.NativePathType nativePathType;
         string[] components;
         // Null writes a NotAPath value with no components, the reverse of ReadPath.
         if (data is null)
         {
            components = null;
            nativePathType = NativeDataLibrary.NativePathType.NotAPath;
         }
         else
         {
            var path = (NIPath)data;
            // The components are copied so that the UNC prefix below does not change the caller's
            // NIPath.
            components = path.Components.ToArray();
            switch (path.PathType)
            {
               case NIPathType.Absolute:
                  if (path.IsUncPath())
                  {
                     nativePathType = NativeDataLibrary.NativePathType.UncPath;
                     // This restores the extra leading backslash that ReadPath strips from a UNC
                     // root.
                     components[0] = "\\" + components[0];
                  }
                  else
                  {
                     nativePathType = NativeDataLibrary.NativePathType.AbsolutePath;
                  }
                  break;

               case NIPathType.Relative:
                  nativePathType = NativeDataLibrary.NativePathType.RelativePath;
                  break;

               default:
                  throw new NotSupportedException("Unsupported path type: " + path.PathType);
            }
         }

         marshaler.InteropLibrary.WriteNativePath((IntPtr)buffer, nativePathType, components);
      }

      /// <summary>
      /// Creates a <see cref="BufferToDataCopier"/> used to extract a sub-string from a buffer.
      /// </summary>
      /// <param name="marshaler"><see cref="NativeMarshal"/> that will contain this copier.</param>
      /// <param name="nativeSubStringType">Type of the native sub-string.</param>
      /// <returns>A new <see cref="BufferToDataCopier"/>.</returns>
      public static unsafe BufferToDataCopier CreateSubStringReader( 
         NativeMarshal marshaler, 
         NativeDataType nativeSubStringType )
      {
         return ( buffer, currentData ) =>
         {
            IntPtr tempLstrHandle;
            // The substring is first turned into a temporary string handle, because only whole
            // strings can be read.
            marshaler.InteropLibrary.ConvertSubStringToString( nativeSubStringType.TdrPointer, (IntPtr)buffer, out tempLstrHandle );
            var result = ReadString( &tempLstrHandle, currentData );
            // The temporary handle is freed after its text is copied, and ReadString's result does
            // not depend on it. It is not freed if ReadString throws.
            marshaler.InteropLibrary.DSDisposeHandle( tempLstrHandle );
            return result;
         };
      }

      /// <summary>
      /// Creates a <see cref="DataToBufferCopier"/> used to write a sub-string to a buffer.
      /// </summary>
      /// <param name="nativeType">Type of the native.</param>
      /// <exception cref="NativeMarshalException">
      /// Substrings are fully output-only and have no write path defined.
      /// </exception>
      public static DataToBufferCopier CreateSubStringWriter( NativeDataType nativeType )
      {
         // Substrings are fully output-only and have no write path defined.
         throw new NativeMarshalException( "Can't write sub-strings." );
      }

      private static NativeMarshalException UnknownPointerSizeException( int size )
      {
         return new NativeMarshalException( LocalizationHelpers.NotLocalized( "Unknown pointer size: " ) + size );
      }

      /// <summary>
      /// Creates a <see cref="DataToBufferCopier"/> used to store a refnum to a buffer.
      /// </summary>
      /// <param name="marshaler">The marshaler that will contain this copier.</param>
      /// <param name="type">The type of this refnum.</param>
      /// <returns>The new <see cref="DataToBufferCopier"/>.</returns>
      public static unsafe DataToBufferCopier CreateRefnumWriter( NativeMarshal marshaler, NativeDataType type )
      {
         // Tag refnums, class-instance refnums and plain numeric refnums are marshaled in
         // different ways; the flavor picks which.
         NativeDataLibrary.RefnumFlavor refnumFlavor = marshaler.InteropLibrary.GetRefnumFlavor( type );
         switch (refnumFlavor)
         {
            case NativeDataLibrary.RefnumFlavor.GenClassTagRefnumKind:
            case NativeDataLibrary.RefnumFlavor.GenClassTagFlattenRefnumKind:
               return CreateTagRefnumWriter( marshaler, type );
            case NativeDataLibrary.RefnumFlavor.UDClassInstRefnumKind:
               return ClassDataCopyCookieHolder.CreateWriter( marshaler.InteropLibrary, type.TdrPointer );
            default:
               // The value is already a refnum number.
               // Just because this data copier is static doesn't mean that a regular
               // refnum can get into this bit of code if you don't store the value into a Refnum type.
               // So copy the raw value as it is in the CLR value.
               int refSize = marshaler.InteropLibrary.GetNativeDataSize( type );
               // A plain refnum is copied as a raw integer, and its native size (4 or 8 bytes)
               // picks the width.
               switch (refSize)
               {
                  case sizeof( int ):
                     return WriteRefnum32Bit;
                  case sizeof( long ):
                     return WriteRefnum64Bit;
                  default:
                     throw UnknownPointerSizeException( refSize );
               }
         }
      }

      private static unsafe void WriteRefnum32Bit( void* buffer, object data )
      {
         // Null is written as refnum 0.
         if (data is null)
         {
            *(int*)buffer = 0;
         }
         else
         {
            var refnum = data as Refnum;
            if (refnum is null)
            {
               throw new NativeMarshalException( "Refnum type is incompatible with value" );
            }
            else
            {
               *(int*)buffer = checked((int)refnum.Value);
            }
         }
      }

      private static unsafe void WriteRefnum64Bit( void* buffer, object data )
      {
         if (data is null)
         {
            *(long*)buffer = 0;
         }
         else
         {
            var refnum = data as Refnum;
            if (refnum is null)
            {
               throw new NativeMarshalException( "Refnum type is incompatible with value" );
            }
            else
            {
               *(long*)buffer = refnum.Value;
            }
         }
      }

      /// <summary>
      /// Gets the corresponding CLR type for a given <see cref="NativeDataType"/> that 
      /// represents a refnum.
      /// </summary>
      /// <param name="marshaler">The marshaler that the copier is eventually going to be involved in.</param>
      /// <param name="type">The type that represents a refnum.</param>
      /// <returns>The CLR type that the given native type marshals natively to.</returns>
      public static Type GetRefnumClrType( NativeMarshal marshaler, NativeDataType type )
      {
         NativeDataLibrary.RefnumFlavor refnumFlavor = marshaler.InteropLibrary.GetRefnumFlavor( type );
         // This must give the same CLR type that CreateRefnumReader and CreateRefnumWriter produce
         // for the same flavor.
         switch (refnumFlavor)
         {
            case NativeDataLibrary.RefnumFlavor.GenClassTagRefnumKind:
            case NativeDataLibrary.RefnumFlavor.GenClassTagFlattenRefnumKind:
               return typeof( TagRefnum );
            case NativeDataLibrary.RefnumFlavor.UDClassInstRefnumKind:
               return typeof( ClassDataCopyCookieHolder );
            default:
               var refSize = marshaler.InteropLibrary.GetNativeDataSize( type );
               switch (refSize)
               {
                  case sizeof( int ):
                  case sizeof( long ):
                     // The value is already a refnum number, so we 
                     // return a Refnum as object so that the receiving data copier can
                     // extract its value when done.
                     return typeof(Refnum);
                  default:
                     throw UnknownPointerSizeException( refSize );
               }
         }
      }

      /// <summary>
      /// Creates a <see cref="BufferToDataCopier"/> used to extract a reference-type from a buffer.
      /// </summary>
      /// <param name="marshaler">The marshaler that will contain this copier.</param>
      /// <param name="type">The type of this refnum.</param>
      /// <returns>The new <see cref="BufferToDataCopier"/>.</returns>
      public static unsafe BufferToDataCopier CreateRefnumReader( NativeMarshal marshaler, NativeDataType type )
      {
         NativeDataLibrary.RefnumFlavor refnumFlavor = marshaler.InteropLibrary.GetRefnumFlavor( type );
         switch (refnumFlavor)
         {
            case NativeDataLibrary.RefnumFlavor.GenClassTagRefnumKind:
            case NativeDataLibrary.RefnumFlavor.GenClassTagFlattenRefnumKind:
               return CreateTagRefnumReader( marshaler, type );
            case NativeDataLibrary.RefnumFlavor.UDClassInstRefnumKind:
               return ClassDataCopyCookieHolder.CreateReader( marshaler.InteropLibrary );
            default:
               // The value is already a refnum number.
               // Just because this data copier is static doesn't mean that a regular
               // refnum can get into this bit of code if you don't store the value into a Refnum type.
               // So copy the raw value as it is in the CLR value.
               int refSize = marshaler.InteropLibrary.GetNativeDataSize( type );
               switch (refSize)
               {
                  case sizeof( int ):
                     return ReadRefnum32Bit;
                  case sizeof( long ):
                     return ReadRefnum64Bit;
                  default:
                     throw UnknownPointerSizeException( refSize );
               }
         }
      }

      private static unsafe object ReadRefnum32Bit( void* buffer, object currentData )
      {
         unchecked
         {
            // The 32-bit value is widened to the 64-bit Refnum.Value, so negative values keep
            // their sign.
            return new Refnum( *(int*)buffer );
         }
      }

      private static unsafe object ReadRefnum64Bit( void* buffer, object currentData )
      {
         unchecked
         {
            return new Refnum( *(long*)buffer );
         }
      }

      /// <summary>
      /// Creates a <see cref="DataToBufferCopier"/> used to store a refnum to a buffer.
      /// </summary>
      /// <param name="marshaler">The marshaler that will contain this copier.</param>
      /// <param name="nativeType">The type of this refnum.</param>
      /// <returns>The new <see cref="DataToBufferCopier"/>.</returns>
      public static unsafe DataToBufferCopier CreateTagRefnumWriter( NativeMarshal marshaler, NativeDataType nativeType )
      {
         return ( buffer, data ) =>
         {
            string tag;
            NativeDataLibrary.RefnumKind tagKind;
            var refnum = (TagRefnum)data;
            // Null is written as an empty global tag.
            if (refnum is null)
            {
               tag = "";
               tagKind = NativeDataLibrary.RefnumKind.GenClassTagRefnumKind;
            }
            else
            {
               tag = refnum.Value;
               // Global tags map to the plain tag kind; every other kind maps to the flattened tag
               // kind.
               tagKind = refnum.Kind == RefnumKind.Global
                        ? NativeDataLibrary.RefnumKind.GenClassTagRefnumKind
                        : NativeDataLibrary.RefnumKind.GenClassTagFlattenRefnumKind;
            }

            IntPtr refnumObject;
            // The runtime allocates a new refnum object, and only its handle is stored in the
            // buffer.
            marshaler.InteropLibrary.CreateRefnum( tag, tagKind, out refnumObject );
            *(IntPtr*)buffer = refnumObject;
         };
      }

      public static unsafe BufferToDataCopier CreateTagRefnumReader( NativeMarshal marshaler, NativeDataType type )
      {
         return (buffer, currentData) =>
         {
            string tag = marshaler.InteropLibrary.ExtractNameFromRefObj( (IntPtr)buffer,
               nameLStrHandle =>
               {
                  byte* handle = (byte*)nameLStrHandle;
                  // The name handle is passed by address because ReadString expects a pointer to a
                  // handle, not the handle itself.
                  return ReadString( &handle, null );
               } );

            return new TagRefnum( tag );
         };
      }

      /// <summary>
      /// Creates a <see cref="DataToBufferCopier"/> used to store a fixed-point value to a buffer.
      /// </summary>
      /// <param name="marshaler">The marshaler that will contain this copier.</param>
      /// <param name="nativeType">The type of this fixed-point value.</param>
      /// <returns>The new <see cref="DataToBufferCopier"/>.</returns>
      public static unsafe DataToBufferCopier CreateFixedPointWriter( NativeMarshal marshaler, NativeDataType nativeType )
      {
         NativeDataLibrary.FixedPointInfo fxpInfo = marshaler.InteropLibrary.GetFixedPointInfo( nativeType );

         return ( buffer, data ) =>
         {
            Number coercedData = (Number)data;
            try
            {
               // The value is first fitted to the target word and fraction widths; a value that
               // does not fit throws and is reported as a type mismatch.
               coercedData = Numbers.Coerce( coercedData,
                  (int)fxpInfo.LeftBits,
                  (int)fxpInfo.RightBits,
                  fxpInfo.IsSigned,
                  RoundMode.TowardsZero,
                  NumericOverflow.Error );
            }
            catch (Exception exceptionToCatch)
               when (ExceptionHelper.ShouldExceptionBeCaught( exceptionToCatch ))
            {
               throw new NativeMarshalException( "Fixed-point value is incompatible with data type" );
            }

            BigInteger integer = coercedData.Significand;
            // This shift turns the significand into a raw integer with RightBits fractional bits.
            // For example, significand 3 with exponent -1 and 8 right bits is 3 << 7 = 384 (1.5).
            integer <<= (int)fxpInfo.RightBits + coercedData.Exponent;
            // Unsigned values go through ulong so that values at or above 2^63 still fit in the
            // 64-bit word.
            if (fxpInfo.IsSigned)
            {
               *(long*)buffer = (long)integer;
            }
            else
            {
               *(long*)buffer = (long)(ulong)integer;
            }
         };
      }

      /// <summary>
      /// Creates a <see cref="BufferToDataCopier"/> used to extract a fixed-point value from a buffer.
      /// </summary>
      /// <param name="marshaler">The marshaler that will contain this copier.</param>
      /// <param name="nativeType">The type of this fixed-point value.</param>
      /// <returns>The new <see cref="BufferToDataCopier"/>.</returns>
      public static unsafe BufferToDataCopier CreateFixedPointReader(
         NativeMarshal marshaler,
         NativeDataType nativeType )
      {
         NativeDataLibrary.FixedPointInfo fxpInfo = marshaler.InteropLibrary.GetFixedPointInfo( nativeType );

         // The word is always read as 64 bits, and the sign comes from IsSigned instead of the
         // cast.
         return ( buffer, data ) => Number.Create( (ulong)( *((long*)buffer) ), fxpInfo.IsSigned, (int)fxpInfo.RightBits );
      }
   }
}
