using System;
using System.Collections.Generic;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary> a reference to a native data type.  </summary>
    public sealed class NativeDataType : IDisposable
    {
        /// <summary>
        /// Owns the TDR pointer: every query goes through this library, and Free deletes the
        /// pointer through it.
        /// </summary>
        private readonly NativeDataLibrary _interopLibrary;

        /// <summary>   Wraps a TdrPointer.  Takes ownership of it for resource cleanup. </summary>
        /// <param name="tdrPointer">       The TDR pointer. </param>
        /// <param name="interopLibrary">   Library which owns this data type. </param>
        public NativeDataType(TdrPointer tdrPointer, NativeDataLibrary interopLibrary)
        {
            // Takes ownership of the TDR pointer; Dispose or the finalizer deletes it.
            _interopLibrary = interopLibrary;
            TdrPointer = tdrPointer;
        }

        /// <summary> Gets the TDR Pointer associated with this NativeDataType. 
        /// This is exposed this way for perf. </summary>
        /// <value> The TDR pointer. </value>
        public TdrPointer TdrPointer
        {
            get;
            private set;
        }

        /// <summary>
        /// The hash follows the TDR pointer, not TypeKey, so identical types allocated separately
        /// usually hash differently. Equals is not overridden, so equality stays reference
        /// equality. The hash changes once Free or SetTdrToNull replaces the pointer.
        /// </summary>
        public override int GetHashCode()
        {
            return TdrPointer.GetHashCode();
        }

        /// <summary> Finalizes an instance of the <see cref="NationalInstruments.NativeTarget.Runtime.NativeDataType"/> class. </summary>
        ~NativeDataType()
        {
            // Free skips deletion once the library is disposed, so finalizing after library
            // shutdown does not call into it.
            Free();
        }

        /// <summary>   Dispose an instance of the <see cref="NationalInstruments.NativeTarget.Runtime.NativeDataType"/> class. </summary>
        public void Dispose()
        {
            Free();
            GC.SuppressFinalize(this);
        }

        /// <summary>   Sets a TDR pointer to the Null Tdr.  </summary>
        /// <remarks>   This is to be used when the data is deflated out from underneath this NativeType (in other words when network data lives there and the the network flattener is directly referring to an NDT).  Ideally this circumstance would not exist. </remarks>
        public void SetTdrToNull()
        {
            // Nulling without deleting means Free will not delete this TDR later; releasing it
            // falls to whoever deflated it.
            TdrPointer = TdrPointer.NullTdr;
        }

        /// <summary>   Releases the TDR pointer's resources. </summary>
        private void Free()
        {
            // Skipped when the pointer is already null (repeated dispose, SetTdrToNull) or the
            // library is disposed; in the latter case the pointer is left unchanged.
            if (!TdrPointer.IsNull() && (!_interopLibrary.IsDisposed))
            {
                _interopLibrary.DeleteNativeType(TdrPointer);
                TdrPointer = TdrPointer.NullTdr;
            }
        }

        #region Interrogation

        /// <summary>   Gets the type of the NativeDataType. </summary>
        /// <value> The type of the data value. </value>
        public NativeTypeCode NativeTypeCode
        {
            get
            {
                // Every property read calls into the library and nothing is cached, so reading the
                // same property twice costs two native calls.
                return _interopLibrary.GetNativeDataTypeTypeCode(this);
            }
        }

        /// <summary>   Gets the measurement data flavor of this data type, which tells whether the data type
        ///             flavor information contained within this data type is Measurement and Streaming
        ///             Services Data information. </summary>
        /// <value> The measurement data flavor of this NDT. </value>
        public NativeDataLibrary.MeasurementDataFlavor MeasurementDataFlavor
        {
            get
            {
                return _interopLibrary.GetMeasurementDataFlavor(this);
            }
        }

        /// <summary>   Gets the array rank of arrays and sub arrays.
        ///             For other types this is -1. </summary>
        /// <value> The array rank. </value>
        public int ArrayRank
        {
            get
            {
                // -1 for anything that is not an array or sub-array.
                return _interopLibrary.GetNativeDataTypeArrayRank(this);
            }
        }

        /// <summary>   Gets the name of the NativeDataType. </summary>
        /// <value> The name of the data value type. </value>
        public string Name
        {
            get
            {
                return _interopLibrary.GetNativeDataTypeName(this);
            }
        }

        /// <summary>   Gets the type key.  Types that look identical but contain different typedef information
        ///             will have different type keys.  Identical data types will have identical
        ///             type keys even if they were allocated separately. </summary>
        /// <value> The type key. </value>
        public IntPtr TypeKey
        {
            get
            {
                // NativeClusterInfo uses this as its cache key, so equal keys must describe the
                // same cluster element names.
                return _interopLibrary.GetNativeDataTypeKey(this);
            }
        }

        /// <summary>   Gets the size of the data that is contained within a buffer of the provided type. </summary>
        /// <value> The size of the data. </value>
        public int Size
        {
            get
            {
                return _interopLibrary.GetNativeDataSize(this);
            }
        }

        /// <summary>   Gets the type of an internal element or arrary sub-type. </summary>
        /// <param name="index">    The index of the subtype query.  This must be zero
        ///                         for arrays and sub-arrays. Note that cluster element indexes are one-based. </param>
        /// <returns>   The sub-type. </returns>
        public NativeDataType GetElementType(int index)
        {
            // The cast to uint means a negative index wraps; for example -1 becomes 4294967295.
            return _interopLibrary.GetNativeDataTypeElementType(this, (uint) index);
        }

        /// <summary> Returns whether a data value of the NDT View Area should be flattenable
        /// by serializing from the address returned by GetDataPointer, or whether an external
        /// deep copy command has provided a separate operation for flattening.  DVRs which are
        /// built-in, 1D array of built-in or String by API design use internal references.  All 
        /// other types use external references.</summary>
        /// <returns>True if the NDT is an Internal NDT, and false if it is External.</returns>
        public bool IsDataValueReferenceExternal()
        {
            return _interopLibrary.IsDataValueReferenceExternal(this);
        }

        /// <summary>   Copies data type into a new instance. </summary>
        /// <returns>   A deep copy of the native data type which can be disposed independently. </returns>
        public NativeDataType Copy()
        {
            // The copy has its own TDR and must be disposed separately from this instance.
            return _interopLibrary.CopyNativeDataType(this);
        }

        /// <summary> Gets the type of array corresponding to this array or sub-array. </summary>
        /// <value> The internal type of the array. </value>
        public NativeDataType InternalArrayType
        {
            get
            {
                return _interopLibrary.GetArrayTypeFromSubArrayType(this);
            }
        }

        /// <summary> Gets the names in the order defined by LabVIEW from an enum type 
        /// (Normal or Extended Enum). </summary>
        /// <value> The enum names. </value>
        public IEnumerable<string> EnumNames
        {
            get
            {
                return _interopLibrary.GetEnumInfo(this);
            }
        }

        /// <summary>   Gets the refnum flavor. </summary>
        /// <value> The refnum. </value>
        public NativeDataLibrary.RefnumFlavor RefnumFlavor
        {
            get
            {
                return _interopLibrary.GetRefnumFlavor(this);
            }
        }

        /// <summary> Gets a value indicating whether this datatype has a Typedef associated with it. </summary>
        /// <value> <c>true</c> if this an instance has typedef; otherwise, <c>false</c>. </value>
        public bool HasTypedef
        {
            get
            {
                return _interopLibrary.HasTypedef(this);
            }
        }

        /// <summary>   Gets the name of the typedef. </summary>
        /// <value> The name of the typedef. </value>
        public string TypedefName
        {
            get
            {
                return _interopLibrary.GetTypedefName(this);
            }
        }

        /// <summary> Gets the assembly qualified data type name of this NativeDataType. </summary>
        /// <value> The name of the assembly qualified data type. </value>
        public string AssemblyQualifiedName
        {
            get
            {
                return _interopLibrary.GetNativeDataTypeAssemblyQualifiedName(this);
            }
        }
        #endregion

        #region Conversion

        /// <summary>   Populates the TDR with a datatype based on an NIType.</summary>
        /// <param name="type">         The type. </param>
        /// <param name="serializer">   A serializer for marshaling flat string descriptors into native 
        /// call-by-reference TDR pointers. </param>
        /// <param name="nativeDataLibrary">   Library for native data type objects. </param>
        /// <returns>   A NativeDataType that can be queried and used to marshal data. </returns>
        public static NativeDataType FromNIType(NIType type, IJsonTypeSerialization serializer, NativeDataLibrary nativeDataLibrary)
        {
            var nameData = type.GetName();
            // The name is passed separately because RuntimeTypeInfo returns an empty runtime name
            // for classes.
            return nativeDataLibrary.CreateNativeDataTypeFromJsonFlatTDR(serializer.BasicTypeFromNIType(type, RuntimeTypeInfo), nameData);
        }

        /// <summary>
        /// Gets the runtime type informtion (name munging rules) for this instance.
        /// </summary>
        public static IJsonSourceBasedTypeInfo RuntimeTypeInfo { get { return new NativeRuntimeTypeInfo(); } }

        /// <summary>
        /// Stateless; RuntimeTypeInfo returns a new instance on every read.
        /// </summary>
        private class NativeRuntimeTypeInfo : IJsonSourceBasedTypeInfo
        {
            public string GetRuntimeName(NIType sourceBasedType)
            {
                // Only user defined classes are expected, and every one gets the same empty name.
                Log.Assert(1021034578, PFTypes.IsUserDefinedClass(sourceBasedType), "Only expect UserDefinedClass here.");
                //We don't need class names for NDTs, they're not used for anything!  (even classes!)
                return string.Empty;
            }

            public IJsonSourceBasedTypeInfo GetChildTypeInfo(NIType sourceBasedType)
            {
                // No child type info is supplied for nested types.
                return null;
            }
        }

        #endregion
    }

    /// <summary> Native Data Type Helpers. </summary>
    public static class NativeDataTypeHelper
    {
        /// <summary>   Gets an NDT for a type to be used during execution.
        ///             This definition says that resource refnums shall use storage that is the size the parser
        ///             expects it to be rather than the platform specific "native pointer type" that is used
        ///             in a PDA or a pre-compiled host diagram.  This will be special handled
        ///             when copy-in and copy-out occurs so that these platform specific 
        ///             refnum types are coerced into 64 bit quantities for storage and when read back out. <br/>
        /// This should not be used for visually represented procedures, use NativeDataType.FromNIType instead and
        /// marshal through the static 32 bit pointer NativeMarshal.Instance.</summary>
        /// <param name="type">         The type. </param>
        /// <param name="serializer">   The serializer. </param>
        /// <returns>   A NativeDataType that describes this data. </returns>
        public static NativeDataType FromNITypeForExecution(NIType type, IJsonTypeSerialization serializer)
        {
            // Binds the type to the execution library, so its lifetime follows that library's
            // IsDisposed check in Free.
            return NativeDataType.FromNIType(type, serializer, NativeRuntimeExecutionLibrary.Instance);
        }

        /// <summary>   Gets the external data type kind.  </summary>
        /// <param name="nativeDataType">   The native data type.</param>
        /// <returns>   The external data type kind.</returns>
        public static ExternalDataTypeKind ExternalDataTypeKind(this NativeDataType nativeDataType)
        {
            return NativeRuntimeExecutionLibrary.Instance.GetExternalDataTypeKind(nativeDataType);
        }

       
        /// <summary>
        /// Checks whether the native data type contains any type of user defined class.
        /// </summary>
        /// <returns>If the native data type contains a user defined class data type.</returns>
        public static bool IsOrContainsUserDefinedClass(this NativeDataType nativeDataType)
        {
            return nativeDataType.IsOrContains(elementType => elementType.IsUserDefinedClass());
        }

        /// <summary>
        /// Determines whether a native data type is or contains (recursively through arrays and clusters)
        /// any element which satisfies the predicate.
        /// </summary>
        /// <param name="nativeDataType">The native data type.</param>
        /// <param name="predicate">The predicate.</param>
        /// <returns>If this native data type is or contains an element which satisfies the predicate.</returns>
        public static bool IsOrContains(this NativeDataType nativeDataType, Func<NativeDataType, bool> predicate)
        {
            // The predicate is tested on this type first and then recursively on its element
            // types; the first match returns true.
            if (predicate(nativeDataType))
            {
                return true;
            }

            if (nativeDataType.IsArrayType())
            {
                // Arrays and sub-arrays have a single element type, at index 0.
                return nativeDataType.GetElementType(0).IsOrContains(predicate);
            }

            if (nativeDataType.NativeTypeCode == NativeTypeCode.clusterCode)
            {
                uint numElements = NativeRuntimeExecutionLibrary.Instance.GetNativeDataTypeNumberOfElements(nativeDataType);
                // Returns at the first matching element; a cluster with no elements yields false.
                for (int i = 0; i < numElements; i++)
                {
                    if (nativeDataType.GetElementType(i).IsOrContains(predicate))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks whether the native data type is an array.
        /// </summary>
        /// <returns>If this native data type is an array.</returns>
        public static bool IsArrayType(this NativeDataType nativeDataType)
        {
            // Reads NativeTypeCode up to twice, and each read is a native call.
            return (nativeDataType.NativeTypeCode == NativeTypeCode.arrayCode) || (nativeDataType.NativeTypeCode == NativeTypeCode.subArrayCode);
        }

        /// <summary>
        /// Checks whether the native data type is a user defined class.
        /// </summary>
        /// <returns>If the the native data type is a user defined class data type.</returns>
        public static bool IsUserDefinedClass(this NativeDataType nativeDataType)
        {
            // The flavor is queried only for refnums, because the && short-circuits.
            return (nativeDataType.NativeTypeCode == NativeTypeCode.refNumCode) && (nativeDataType.RefnumFlavor == NativeDataLibrary.RefnumFlavor.UDClassInstRefnumKind);
        }
    }
}
