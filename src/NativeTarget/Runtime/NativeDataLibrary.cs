using System;
using System.Globalization;
using System.Runtime.InteropServices;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.NativeTarget.Runtime.Marshaling;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Provides access to the data part of the native runtime's C API: type descriptors (TDRs),
    /// data of those types, variants, paths, refnums, class data and the memory manager.
    /// </summary>
    /// <remarks>
    /// Conventions shared by every entry point bound here:
    /// <list type="bullet">
    /// <item>Types cross the boundary as <see cref="TdrPointer"/>. Every TdrPointer that the runtime hands
    /// back is a new descriptor that the caller owns; it is wrapped in a <see cref="NativeDataType"/>, which
    /// deletes it through <see cref="DeleteNativeType"/> when disposed.</item>
    /// <item>Strings going in are null-terminated UTF-8. Strings coming back are null-terminated UTF-8
    /// blocks that the runtime allocates with DSNewPointer and that this class frees with DSDisposePointer
    /// once read; a list of strings comes back as a DSNewPointer block of such string pointers, and the
    /// block and every string in it are freed the same way.</item>
    /// <item>Entry points that return an MgErr throw through <see cref="MgErrExtensions.ThrowIfError"/>,
    /// except the ones that run from finalizers, which log the error instead.</item>
    /// </list>
    /// </remarks>
    public class NativeDataLibrary : NCGLibrary
    {
        #region Data

        private DSNewHandleDelegate _dsNewHandle;
        private DSGetHandleSizeDelegate _dsGetHandleSize;
        private DSDisposeHandleDelegate _dsDisposeHandle;
        private DSNewPointerDelegate _dsNewPointer;
        private DSDisposePointerDelegate _dsDisposePointer;

        private GetNativeDataTypeTypeCodeDelegate _getNativeDataTypeTypeCode;
        private GetMeasurementDataFlavorDelegate _getMeasurementDataFlavor;
        private GetNativeDataTypeArrayRankDelegate _getNativeDataTypeArrayRank;
        private GetNativeDataTypeNameDelegate _getNativeDataTypeName;
        private GetNativeDataTypeKeyDelegate _getNativeDataTypeKey;
        private GetNativeDataSizeDelegate _getNativeDataSize;
        private GetNativeDataTypeElementTypeDelegate _getNativeDataTypeElementType;
        private GetNativeDataTypeNumberOfElementsDelegate _getNativeDataTypeNumberOfElements;
        private GetNativeDataSpaceAlignmentOffsetDelegate _getNativeDataSpaceAlignmentOffset;
        private IsDataValueReferenceExternalDelegate _isDataValueReferenceExternal;
        private CopyNativeDataTypeDelegate _copyNativeDataType;
        private DeleteNativeTypeDelegate _deleteNativeType;
        private GetArrayTypeFromSubArrayTypeDelegate _getArrayTypeFromSubArrayType;
        private GetStringTypeFromSubStringTypeDelegate _getStringTypeFromSubStringType;
        private GetEnumInfoDelegate _getEnumInfo;
        private GetRefnumFlavorDelegate _getRefnumFlavor;
        private HasTypedefDelegate _hasTypedef;
        private GetTypedefNameDelegate _getTypedefName;
        private GetNativeDataTypeAssemblyQualifiedNameDelegate _getNativeDataTypeAssemblyQualifiedName;
        private GetExternalDataTypeKindDelegate _getExternalDataTypeKind;
        private GetFixedPointInfoDelegate _getFixedPointInfo;
        private GetArrayInfoDelegate _getArrayInfo;
        private CreateNativeDataTypeFromJsonFlatTDRDelegate _createNativeDataTypeFromJsonFlatTDR;
        private UnflattenNativeDataTypeDelegate _unflattenNativeDataType;

        private DeflateNativeDataDelegate _deflateNativeData;
        private CopyNativeDataDelegate _copyNativeData;
        private CopyNativeSubArrayToArrayDelegate _copyNativeSubArrayToArray;
        private CopyNativeSubStringToStringDelegate _copyNativeSubStringToString;
        private ConvertSubArrayToArrayDelegate _convertSubArrayToArray;
        private ConvertSubStringToStringDelegate _convertSubStringToString;
        private GetArrayInformationDelegate _getArrayInformation;
        private SetArrayDimDelegate _setArrayDim;
        private SetArrayDimsDelegate _setArrayDims;
        private ValidateArrayDimsDelegate _validateArrayDims;

        private GetInnerTypeAndDataPtrOfVariantDelegate _getInnerTypeAndDataPtrOfVariant;
        private SetVariantInnerTypeAndInflateDefaultDataDelegate _setVariantInnerTypeAndInflateDefaultData;
        private CreateVariantDelegate _createVariant;
        private GetNamesAndValuePtrsOfVariantAttributesDelegate _getNamesAndValuePtrsOfVariantAttributes;
        private DeallocateCopiedAttributesDelegate _deallocateCopiedAttributes;
        private AddAttributeToVariantDelegate _addAttributeToVariant;

        private ReadNativePathDelegate _readNativePath;
        private WriteNativePathDelegate _writeNativePath;

        private CreateRefnumDelegate _createRefnum;
        private ExtractNameFromRefObjDelegate _extractNameFromRefObj;

        private AllocateCookieForClassDataItemDelegate _allocateCookieForClassDataItem;
        private MarshalClassDataItemDelegate _marshalClassDataItem;
        private GetClassNameFromCookieDelegate _getClassNameFromCookie;
        private ReleaseClassDataCookieDelegate _releaseClassDataCookie;

        private GetActiveXVariantInformationDelegate _getActiveXVariantInformation;
        private SetActiveXVariantInformationDelegate _setActiveXVariantInformation;

        #endregion

        #region Nested Types

        /// <summary>
        /// How the size of one array dimension is given by the array's type.
        /// </summary>
        public enum ArrayType
        {
            /// <summary>The dimension's size is only known from the data (the default).</summary>
            Variable = 0,

            /// <summary>The dimension always has the size that the type gives.</summary>
            Fixed = 1,

            /// <summary>The dimension may hold at most the size that the type gives.</summary>
            Bounded = 2
        }

        /// <summary>
        /// One dimension of an array type: its kind and, for fixed and bounded dimensions, its size.
        /// </summary>
        /// <remarks>
        /// The layout is the native record's: two 32-bit integers, the kind and then the size, so arrays
        /// of it cross the boundary as they are. The default value is a variable dimension of size 0.
        /// </remarks>
        [StructLayout(LayoutKind.Sequential)]
        public struct DimInfo
        {
            private ArrayType _arrayType;
            private int _size;

            /// <summary>
            /// Creates the information of one dimension.
            /// </summary>
            /// <param name="arrayType">The kind of the dimension.</param>
            /// <param name="size">The size of the dimension (fixed size or bound; 0 for variable dimensions).</param>
            public DimInfo(ArrayType arrayType, int size)
            {
                _arrayType = arrayType;
                _size = size;
            }

            /// <summary>
            /// Gets the kind of the dimension.
            /// </summary>
            public ArrayType ArrayType
            {
                get { return _arrayType; }
            }

            /// <summary>
            /// Gets or sets the size of the dimension: the fixed size or the bound, 0 for a variable dimension.
            /// </summary>
            public int Size
            {
                get { return _size; }
                set { _size = value; }
            }

            /// <summary>
            /// Gets the size of the dimension; the same value as <see cref="Size"/>.
            /// </summary>
            public int DimSize
            {
                get { return _size; }
            }
        }

        /// <summary>
        /// The representation of a fixed-point type, as the runtime reports it.
        /// </summary>
        /// <remarks>
        /// The layout is the native record's: four 32-bit fields, the signedness, the bits left of the binary
        /// point, the bits right of it and whether the type carries an overflow flag (nonzero means true).
        /// </remarks>
        [StructLayout(LayoutKind.Sequential)]
        public struct FixedPointInfo
        {
            private int _isSigned;
            private uint _leftBits;
            private uint _rightBits;
            private int _includeOverflow;

            /// <summary>
            /// Gets whether the values are signed.
            /// </summary>
            public bool IsSigned
            {
                get { return _isSigned != 0; }
            }

            /// <summary>
            /// Gets the number of bits left of the binary point.
            /// </summary>
            public uint LeftBits
            {
                get { return _leftBits; }
            }

            /// <summary>
            /// Gets the number of bits right of the binary point (the fractional bits).
            /// </summary>
            public uint RightBits
            {
                get { return _rightBits; }
            }

            /// <summary>
            /// Gets whether the values carry an overflow status.
            /// </summary>
            public bool IncludeOverflow
            {
                get { return _includeOverflow != 0; }
            }
        }

        /// <summary>
        /// The kind of measurement data that a measurement data type holds.
        /// </summary>
        public enum MeasurementDataFlavor
        {
            /// <summary>A timestamp.</summary>
            Timestamp = 0,

            /// <summary>An analog waveform of single-precision samples.</summary>
            UniformFloat32Waveform = 1,

            /// <summary>An analog waveform of double-precision samples.</summary>
            UniformFloat64Waveform = 2,

            /// <summary>An analog waveform of signed 8-bit samples.</summary>
            UniformInt8Waveform = 3,

            /// <summary>An analog waveform of signed 16-bit samples.</summary>
            UniformInt16Waveform = 4,

            /// <summary>An analog waveform of signed 32-bit samples.</summary>
            UniformInt32Waveform = 5,

            /// <summary>An analog waveform of signed 64-bit samples.</summary>
            UniformInt64Waveform = 6,

            /// <summary>An analog waveform of unsigned 8-bit samples.</summary>
            UniformUInt8Waveform = 7,

            /// <summary>An analog waveform of unsigned 16-bit samples.</summary>
            UniformUInt16Waveform = 8,

            /// <summary>An analog waveform of unsigned 32-bit samples.</summary>
            UniformUInt32Waveform = 9,

            /// <summary>An analog waveform of unsigned 64-bit samples.</summary>
            UniformUInt64Waveform = 10,

            /// <summary>An analog waveform of single-precision complex samples.</summary>
            UniformComplex64Waveform = 11,

            /// <summary>An analog waveform of double-precision complex samples.</summary>
            UniformComplex128Waveform = 12,

            /// <summary>A digital table.</summary>
            DigitalTable = 13,

            /// <summary>A digital waveform.</summary>
            DigitalWaveform = 14
        }

        /// <summary>
        /// The kind of a native path value.
        /// </summary>
        public enum NativePathType
        {
            /// <summary>An absolute path.</summary>
            AbsolutePath = 0,

            /// <summary>A relative path; an empty component stands for the parent folder.</summary>
            RelativePath = 1,

            /// <summary>The "not a path" value, which has no components.</summary>
            NotAPath = 2,

            /// <summary>A UNC path; its first component starts with the extra backslash of the UNC root.</summary>
            UncPath = 3
        }

        /// <summary>
        /// The kind of refnum that a refnum type describes.
        /// </summary>
        public enum RefnumFlavor
        {
            /// <summary>An unused refnum kind.</summary>
            UnusedRefnumKind = 0,

            /// <summary>A generic refnum.</summary>
            GenericRefnumKind = 1,

            /// <summary>An automation refnum.</summary>
            AutoRefnumKind = 2,

            /// <summary>A byte stream file refnum.</summary>
            ByteStreamRefnumKind = 3,

            /// <summary>A datalog file refnum.</summary>
            DataLogRefnumKind = 4,

            /// <summary>A device refnum.</summary>
            DeviceRefnumKind = 5,

            /// <summary>An occurrence refnum.</summary>
            OccurRefnumKind = 6,

            /// <summary>A TCP network connection refnum.</summary>
            TcpNetConnRefnumKind = 7,

            /// <summary>A UDP network connection refnum.</summary>
            UdpNetConnRefnumKind = 8,

            /// <summary>An IrDA network connection refnum.</summary>
            IrdaNetConnRefnumKind = 9,

            /// <summary>A menu refnum.</summary>
            MenuRefnumKind = 10,

            /// <summary>A queue refnum.</summary>
            QueueRefnumKind = 11,

            /// <summary>A notifier refnum.</summary>
            NotifierRefnumKind = 12,

            /// <summary>A DataSocket refnum.</summary>
            DataSocketRefnumKind = 13,

            /// <summary>A VISA refnum.</summary>
            VisaRefnumKind = 14,

            /// <summary>An old-style VISA refnum.</summary>
            OldVisaRefnumKind = 15,

            /// <summary>An IVI refnum.</summary>
            IviRefnumKind = 16,

            /// <summary>An old-style IVI refnum.</summary>
            OldIviRefnumKind = 17,

            /// <summary>A DAQmx refnum.</summary>
            DaqmxRefnumKind = 18,

            /// <summary>A refnum to an object of a built-in class.</summary>
            GenClassRefnumKind = 19,

            /// <summary>A tag (a named, global reference) of a built-in class.</summary>
            GenClassTagRefnumKind = 20,

            /// <summary>A tag of a built-in class that is flattened with its data.</summary>
            GenClassTagFlattenRefnumKind = 21,

            /// <summary>A refnum to an object of the runtime itself (application, VI, control...).</summary>
            LabVIEWObjectRefnumKind = 22,

            /// <summary>The instance data of a user-defined class.</summary>
            UDClassInstRefnumKind = 23
        }

        /// <summary>
        /// The kind of refnum object to create with <see cref="CreateRefnum"/>. The values are those of the
        /// matching <see cref="RefnumFlavor"/>s.
        /// </summary>
        public enum RefnumKind
        {
            /// <summary>A tag (a named, global reference).</summary>
            GenClassTagRefnumKind = RefnumFlavor.GenClassTagRefnumKind,

            /// <summary>A tag that is flattened with its data.</summary>
            GenClassTagFlattenRefnumKind = RefnumFlavor.GenClassTagFlattenRefnumKind
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of NativeDataLibrary for the given kind of runtime library.
        /// </summary>
        /// <param name="kind">The kind of runtime library to load.</param>
        protected NativeDataLibrary(NCGLibraryKind kind)
            : base(kind, CultureInfo.CurrentUICulture.Name)
        {
            // All native entry points are resolved during construction, so a missing export
            // surfaces when the library is created.
            InitializeEntryPointDelegates();
        }

        #endregion

        #region Memory Manager

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr DSNewHandleDelegate(UIntPtr size);

        /// <summary>
        /// Calls DSNewHandle() to allocate a handle (a pointer to a pointer to a zeroed block of the given
        /// size) in the runtime's memory manager. The caller owns the handle and frees it with
        /// <see cref="DSDisposeHandle"/>.
        /// </summary>
        /// <param name="size">The size of the block in bytes.</param>
        /// <returns>The new handle.</returns>
        /// <exception cref="NIErrorException">The runtime is out of memory (mFullErr).</exception>
        public IntPtr DSNewHandle(UIntPtr size)
        {
            IntPtr handle;
            try
            {
                handle = _dsNewHandle(size);
            }
            catch (Exception err)
            {
                Log.ReportError(3610631461u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            // The memory manager answers a failed allocation with a null handle.
            if (handle == IntPtr.Zero)
            {
                MgErr.mFullErr.ThrowIfError("DSNewHandle");
            }
            return handle;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate UIntPtr DSGetHandleSizeDelegate(IntPtr handle);

        /// <summary>
        /// Calls DSGetHandleSize() to get the size in bytes of the block a handle refers to (0 for a null
        /// handle).
        /// </summary>
        /// <param name="handle">The handle.</param>
        /// <returns>The size of the handle's block.</returns>
        public UIntPtr DSGetHandleSize(IntPtr handle)
        {
            try
            {
                return _dsGetHandleSize(handle);
            }
            catch (Exception err)
            {
                Log.ReportError(2449916887u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr DSDisposeHandleDelegate(IntPtr handle);

        /// <summary>
        /// Calls DSDisposeHandle() to free a handle and its block. A null handle is ignored.
        /// </summary>
        /// <param name="handle">The handle to free.</param>
        public void DSDisposeHandle(IntPtr handle)
        {
            MgErr error;
            try
            {
                error = _dsDisposeHandle(handle);
            }
            catch (Exception err)
            {
                Log.ReportError(2111747922u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("DSDisposeHandle");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr DSNewPointerDelegate(UIntPtr size);

        /// <summary>
        /// Calls DSNewPointer() to allocate a zeroed block of the given size in the runtime's memory
        /// manager. The caller owns the block and frees it with <see cref="DSDisposePointer"/>.
        /// </summary>
        /// <param name="size">The size of the block in bytes.</param>
        /// <returns>The new block.</returns>
        /// <exception cref="NIErrorException">The runtime is out of memory (mFullErr).</exception>
        public IntPtr DSNewPointer(UIntPtr size)
        {
            IntPtr pointer;
            try
            {
                pointer = _dsNewPointer(size);
            }
            catch (Exception err)
            {
                Log.ReportError(1643558825u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            if (pointer == IntPtr.Zero)
            {
                MgErr.mFullErr.ThrowIfError("DSNewPointer");
            }
            return pointer;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr DSDisposePointerDelegate(IntPtr pointer);

        /// <summary>
        /// Calls DSDisposePointer() to free a block allocated with DSNewPointer. A null pointer is ignored.
        /// </summary>
        /// <param name="pointer">The block to free.</param>
        public void DSDisposePointer(IntPtr pointer)
        {
            MgErr error;
            try
            {
                error = _dsDisposePointer(pointer);
            }
            catch (Exception err)
            {
                Log.ReportError(2570164607u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("DSDisposePointer");
        }

        #endregion

        #region Type Descriptors

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate NativeTypeCode GetNativeDataTypeTypeCodeDelegate(TdrPointer tdr);

        /// <summary>
        /// Calls NCGGetNativeDataTypeTypeCode() to get the type code of a type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The type code.</returns>
        public NativeTypeCode GetNativeDataTypeTypeCode(NativeDataType type)
        {
            try
            {
                return _getNativeDataTypeTypeCode(type.TdrPointer);
            }
            catch (Exception err)
            {
                Log.ReportError(4084831756u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MeasurementDataFlavor GetMeasurementDataFlavorDelegate(TdrPointer tdr);

        /// <summary>
        /// Calls NCGGetMeasurementDataFlavor() to get the kind of measurement data a measurement data type
        /// holds. For other types the runtime answers -1, which is none of the flavors.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The measurement data flavor.</returns>
        public MeasurementDataFlavor GetMeasurementDataFlavor(NativeDataType type)
        {
            try
            {
                return _getMeasurementDataFlavor(type.TdrPointer);
            }
            catch (Exception err)
            {
                Log.ReportError(4252124927u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetNativeDataTypeArrayRankDelegate(TdrPointer tdr);

        /// <summary>
        /// Calls NCGGetNativeDataTypeArrayRank() to get the number of dimensions of an array or sub-array
        /// type; -1 for other types.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The array rank, or -1.</returns>
        public int GetNativeDataTypeArrayRank(NativeDataType type)
        {
            try
            {
                return _getNativeDataTypeArrayRank(type.TdrPointer);
            }
            catch (Exception err)
            {
                Log.ReportError(2584007726u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetNativeDataTypeNameDelegate(TdrPointer tdr, out IntPtr name);

        /// <summary>
        /// Calls NCGGetNativeDataTypeName() to get the name of a type (for a cluster element, the element's
        /// name); an empty string for an unnamed type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The name.</returns>
        public string GetNativeDataTypeName(NativeDataType type)
        {
            MgErr error;
            IntPtr name;
            try
            {
                error = _getNativeDataTypeName(type.TdrPointer, out name);
            }
            catch (Exception err)
            {
                Log.ReportError(2437339341u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            // The string is read and freed before the error is checked, so nothing leaks either way.
            string result = TakeNativeString(name);
            error.ThrowIfError("NCGGetNativeDataTypeName");
            return result;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetNativeDataTypeKeyDelegate(TdrPointer tdr);

        /// <summary>
        /// Calls NCGGetNativeDataTypeKey() to get the key of a type: equal for types that are identical
        /// (typedef information included), even when they were allocated separately.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The type key.</returns>
        public IntPtr GetNativeDataTypeKey(NativeDataType type)
        {
            try
            {
                return _getNativeDataTypeKey(type.TdrPointer);
            }
            catch (Exception err)
            {
                Log.ReportError(1073617719u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetNativeDataSizeDelegate(TdrPointer tdr);

        /// <summary>
        /// Calls NCGGetNativeDataSize() to get the number of bytes that data of a type takes in place (in a
        /// dataspace, a cluster or an array element); for strings and arrays that is the size of a handle.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The size in bytes.</returns>
        public int GetNativeDataSize(NativeDataType type)
        {
            try
            {
                return _getNativeDataSize(type.TdrPointer);
            }
            catch (Exception err)
            {
                Log.ReportError(1994721506u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetNativeDataTypeElementTypeDelegate(TdrPointer tdr, uint index, out TdrPointer elementType);

        /// <summary>
        /// Calls NCGGetNativeDataTypeElementType() to get an element type: the element type of an array or
        /// sub-array (index 0), or the type of a cluster element (the callers count cluster elements from 0).
        /// The returned type is a new descriptor that the caller owns.
        /// </summary>
        /// <param name="type">The array, sub-array or cluster type.</param>
        /// <param name="index">The index of the element.</param>
        /// <returns>The element type.</returns>
        public NativeDataType GetNativeDataTypeElementType(NativeDataType type, uint index)
        {
            MgErr error;
            TdrPointer elementType;
            try
            {
                error = _getNativeDataTypeElementType(type.TdrPointer, index, out elementType);
            }
            catch (Exception err)
            {
                Log.ReportError(4010798501u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGGetNativeDataTypeElementType");
            return new NativeDataType(elementType, this);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint GetNativeDataTypeNumberOfElementsDelegate(TdrPointer tdr);

        /// <summary>
        /// Calls NCGGetNativeDataTypeNumberOfElements() to get the number of elements of a cluster type (0
        /// for other types).
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The number of elements.</returns>
        public uint GetNativeDataTypeNumberOfElements(NativeDataType type)
        {
            try
            {
                return _getNativeDataTypeNumberOfElements(type.TdrPointer);
            }
            catch (Exception err)
            {
                Log.ReportError(3911984182u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long GetNativeDataSpaceAlignmentOffsetDelegate(TdrPointer tdr, long offset);

        /// <summary>
        /// Calls NCGGetNativeDataSpaceAlignmentOffset() to round an offset up to the alignment that data of a
        /// type needs, e.g. 4 becomes 8 for a double.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="offset">The offset to align.</param>
        /// <returns>The first offset at or after the given one where data of the type can start.</returns>
        public long GetNativeDataSpaceAlignmentOffset(NativeDataType type, long offset)
        {
            try
            {
                return _getNativeDataSpaceAlignmentOffset(type.TdrPointer, offset);
            }
            catch (Exception err)
            {
                Log.ReportError(2306809121u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int IsDataValueReferenceExternalDelegate(TdrPointer tdr);

        /// <summary>
        /// Calls NCGIsDataValueReferenceExternal() to learn whether data of a type is flattened through an
        /// external deep copy (nonzero) rather than straight from its data pointer (zero).
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>True if the type uses an external reference.</returns>
        public bool IsDataValueReferenceExternal(NativeDataType type)
        {
            try
            {
                return _isDataValueReferenceExternal(type.TdrPointer) != 0;
            }
            catch (Exception err)
            {
                Log.ReportError(3552479409u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr CopyNativeDataTypeDelegate(TdrPointer tdr, out TdrPointer copy);

        /// <summary>
        /// Calls NCGCopyNativeDataType() to copy a type into a new descriptor that the caller owns.
        /// </summary>
        /// <param name="type">The type to copy.</param>
        /// <returns>The copy.</returns>
        public NativeDataType CopyNativeDataType(NativeDataType type)
        {
            MgErr error;
            TdrPointer copy;
            try
            {
                error = _copyNativeDataType(type.TdrPointer, out copy);
            }
            catch (Exception err)
            {
                Log.ReportError(1533707136u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGCopyNativeDataType");
            return new NativeDataType(copy, this);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr DeleteNativeTypeDelegate(TdrPointer tdr);

        /// <summary>
        /// Calls NCGDeleteNativeType() to delete a type descriptor. An error is logged, not thrown, because
        /// this runs from the finalizer of <see cref="NativeDataType"/>.
        /// </summary>
        /// <param name="tdr">The descriptor to delete.</param>
        public void DeleteNativeType(TdrPointer tdr)
        {
            MgErr error;
            try
            {
                error = _deleteNativeType(tdr);
            }
            catch (Exception err)
            {
                Log.ReportError(1214478609u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.LogIfError(2748256705u, "NCGDeleteNativeType");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetArrayTypeFromSubArrayTypeDelegate(TdrPointer subArrayType, out TdrPointer arrayType);

        /// <summary>
        /// Calls NCGGetArrayTypeFromSubArrayType() to get the array type that a sub-array type views (same
        /// element type and rank). The returned type is a new descriptor that the caller owns.
        /// </summary>
        /// <param name="subArrayType">The sub-array type.</param>
        /// <returns>The array type.</returns>
        public NativeDataType GetArrayTypeFromSubArrayType(NativeDataType subArrayType)
        {
            MgErr error;
            TdrPointer arrayType;
            try
            {
                error = _getArrayTypeFromSubArrayType(subArrayType.TdrPointer, out arrayType);
            }
            catch (Exception err)
            {
                Log.ReportError(2538141478u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGGetArrayTypeFromSubArrayType");
            return new NativeDataType(arrayType, this);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetStringTypeFromSubStringTypeDelegate(TdrPointer subStringType, out TdrPointer stringType);

        /// <summary>
        /// Calls NCGGetStringTypeFromSubStringType() to get the string type that a sub-string type views. The
        /// returned type is a new descriptor that the caller owns.
        /// </summary>
        /// <param name="subStringType">The sub-string type.</param>
        /// <returns>The string type.</returns>
        public NativeDataType GetStringTypeFromSubStringType(NativeDataType subStringType)
        {
            MgErr error;
            TdrPointer stringType;
            try
            {
                error = _getStringTypeFromSubStringType(subStringType.TdrPointer, out stringType);
            }
            catch (Exception err)
            {
                Log.ReportError(4216390109u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGGetStringTypeFromSubStringType");
            return new NativeDataType(stringType, this);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetEnumInfoDelegate(TdrPointer tdr, out int count, out IntPtr names);

        /// <summary>
        /// Calls NCGGetEnumInfo() to get the names of an enum type's values, in value order (the first name
        /// is value 0).
        /// </summary>
        /// <param name="type">The enum type.</param>
        /// <returns>The names.</returns>
        public string[] GetEnumInfo(NativeDataType type)
        {
            MgErr error;
            int count;
            IntPtr names;
            try
            {
                error = _getEnumInfo(type.TdrPointer, out count, out names);
            }
            catch (Exception err)
            {
                Log.ReportError(2286111170u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            string[] result = TakeNativeStringArray(names, count);
            error.ThrowIfError("NCGGetEnumInfo");
            return result;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate RefnumFlavor GetRefnumFlavorDelegate(TdrPointer tdr);

        /// <summary>
        /// Calls NCGGetRefnumFlavor() to get the kind of refnum a refnum type describes.
        /// </summary>
        /// <param name="type">The refnum type.</param>
        /// <returns>The refnum flavor.</returns>
        public RefnumFlavor GetRefnumFlavor(NativeDataType type)
        {
            try
            {
                return _getRefnumFlavor(type.TdrPointer);
            }
            catch (Exception err)
            {
                Log.ReportError(3932906882u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int HasTypedefDelegate(TdrPointer tdr);

        /// <summary>
        /// Calls NCGHasTypedef() to learn whether a type is a typedef (nonzero).
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>True if the type has a typedef.</returns>
        public bool HasTypedef(NativeDataType type)
        {
            try
            {
                return _hasTypedef(type.TdrPointer) != 0;
            }
            catch (Exception err)
            {
                Log.ReportError(3584421217u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetTypedefNameDelegate(TdrPointer tdr, out IntPtr name);

        /// <summary>
        /// Calls NCGGetTypedefName() to get the name of a type's typedef; an empty string when it has none.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The typedef name.</returns>
        public string GetTypedefName(NativeDataType type)
        {
            MgErr error;
            IntPtr name;
            try
            {
                error = _getTypedefName(type.TdrPointer, out name);
            }
            catch (Exception err)
            {
                Log.ReportError(1361562173u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            string result = TakeNativeString(name);
            error.ThrowIfError("NCGGetTypedefName");
            return result;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetNativeDataTypeAssemblyQualifiedNameDelegate(TdrPointer tdr, out IntPtr name);

        /// <summary>
        /// Calls NCGGetNativeDataTypeAssemblyQualifiedName() to get the assembly-qualified .NET type name that
        /// a type carries (for .NET refnums); an empty string when it has none.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The assembly-qualified name.</returns>
        public string GetNativeDataTypeAssemblyQualifiedName(NativeDataType type)
        {
            MgErr error;
            IntPtr name;
            try
            {
                error = _getNativeDataTypeAssemblyQualifiedName(type.TdrPointer, out name);
            }
            catch (Exception err)
            {
                Log.ReportError(1780295393u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            string result = TakeNativeString(name);
            error.ThrowIfError("NCGGetNativeDataTypeAssemblyQualifiedName");
            return result;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ExternalDataTypeKind GetExternalDataTypeKindDelegate(TdrPointer tdr);

        /// <summary>
        /// Calls NCGGetExternalDataTypeKind() to get the kind of an external data type.
        /// </summary>
        /// <param name="type">The external data type.</param>
        /// <returns>The kind; UnknownExternalDataType for other types.</returns>
        public ExternalDataTypeKind GetExternalDataTypeKind(NativeDataType type)
        {
            try
            {
                return _getExternalDataTypeKind(type.TdrPointer);
            }
            catch (Exception err)
            {
                Log.ReportError(1535901492u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetFixedPointInfoDelegate(TdrPointer tdr, out FixedPointInfo info);

        /// <summary>
        /// Calls NCGGetFixedPointInfo() to get the representation of a fixed-point or complex fixed-point
        /// type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The fixed-point information.</returns>
        public FixedPointInfo GetFixedPointInfo(NativeDataType type)
        {
            MgErr error;
            FixedPointInfo info;
            try
            {
                error = _getFixedPointInfo(type.TdrPointer, out info);
            }
            catch (Exception err)
            {
                Log.ReportError(1133221332u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGGetFixedPointInfo");
            return info;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetArrayInfoDelegate(TdrPointer arrayType, int rank, [Out] DimInfo[] dims, out TdrPointer elementType);

        /// <summary>
        /// Calls NCGGetNativeDataTypeArrayRank() and then NCGGetArrayInfo() to get the dimensions of an array
        /// type and its element type. The element type is a new descriptor that the caller owns.
        /// </summary>
        /// <param name="arrayType">The array type.</param>
        /// <param name="elementType">The element type.</param>
        /// <returns>One entry per dimension.</returns>
        public DimInfo[] GetArrayInfo(NativeDataType arrayType, out NativeDataType elementType)
        {
            MgErr error;
            DimInfo[] dims;
            TdrPointer elementTdr;
            try
            {
                // A type that is not an array answers -1; the runtime then rejects the call with rank
                // 0.
                int rank = Math.Max(0, _getNativeDataTypeArrayRank(arrayType.TdrPointer));
                dims = new DimInfo[rank];
                error = _getArrayInfo(arrayType.TdrPointer, rank, dims, out elementTdr);
            }
            catch (Exception err)
            {
                Log.ReportError(1871756424u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGGetArrayInfo");
            elementType = new NativeDataType(elementTdr, this);
            return dims;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr CreateNativeDataTypeFromJsonFlatTDRDelegate(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string jsonFlatTdr,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string name,
            out TdrPointer tdr);

        /// <summary>
        /// Calls NCGCreateNativeDataTypeFromJsonFlatTDR() to build a type from the JSON type text that the
        /// type serialization writes. The returned type is a new descriptor that the caller owns.
        /// </summary>
        /// <param name="jsonFlatTdr">The JSON type text.</param>
        /// <param name="name">The name to give the type (may be empty).</param>
        /// <returns>The type.</returns>
        public NativeDataType CreateNativeDataTypeFromJsonFlatTDR(string jsonFlatTdr, string name)
        {
            MgErr error;
            TdrPointer tdr;
            try
            {
                error = _createNativeDataTypeFromJsonFlatTDR(jsonFlatTdr, name, out tdr);
            }
            catch (Exception err)
            {
                Log.ReportError(2403187894u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGCreateNativeDataTypeFromJsonFlatTDR");
            return new NativeDataType(tdr, this);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr UnflattenNativeDataTypeDelegate(
            NativeLVContext context,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] flattenedType,
            UInt32 flattenedTypeSize,
            out TdrPointer tdr);

        /// <summary>
        /// Calls NCGUnflattenNativeDataType() to build a type from its flattened form. The returned type is a
        /// new descriptor that the caller owns.
        /// </summary>
        /// <param name="context">The context whose application resolves named types.</param>
        /// <param name="flattenedType">The flattened type.</param>
        /// <returns>The type.</returns>
        public NativeDataType UnflattenNativeDataType(NativeLVContext context, byte[] flattenedType)
        {
            MgErr error;
            TdrPointer tdr;
            try
            {
                error = _unflattenNativeDataType(context, flattenedType, (UInt32)flattenedType.Length, out tdr);
            }
            catch (Exception err)
            {
                Log.ReportError(1014283949u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGUnflattenNativeDataType");
            return new NativeDataType(tdr, this);
        }

        #endregion

        #region Data

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr DeflateNativeDataDelegate(TdrPointer tdr, IntPtr data);

        /// <summary>
        /// Calls NCGDeflateNativeData() to free what data of a type owns (string and array handles, variant
        /// contents and so on) and leave the data at its default; the memory the data sits in is not freed.
        /// </summary>
        /// <param name="type">The type of the data.</param>
        /// <param name="data">The data.</param>
        public void DeflateNativeData(NativeDataType type, IntPtr data)
        {
            MgErr error;
            try
            {
                error = _deflateNativeData(type.TdrPointer, data);
            }
            catch (Exception err)
            {
                Log.ReportError(2008943160u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGDeflateNativeData");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr CopyNativeDataDelegate(TdrPointer tdr, IntPtr data, out IntPtr copy);

        /// <summary>
        /// Calls NCGCopyNativeData() to deep-copy data of a type into a new DSNewPointer block of the type's
        /// size. The caller owns the copy: it deflates it with <see cref="DeflateNativeData"/> and then frees
        /// the block with <see cref="DSDisposePointer"/>.
        /// </summary>
        /// <param name="type">The type of the data.</param>
        /// <param name="data">The data to copy.</param>
        /// <param name="copy">The copy.</param>
        public void CopyNativeData(NativeDataType type, IntPtr data, out IntPtr copy)
        {
            MgErr error;
            try
            {
                error = _copyNativeData(type.TdrPointer, data, out copy);
            }
            catch (Exception err)
            {
                Log.ReportError(2287865910u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGCopyNativeData");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr CopyNativeSubArrayToArrayDelegate(TdrPointer subArrayType, IntPtr subArray, out IntPtr copy);

        /// <summary>
        /// Calls NCGCopyNativeSubArrayToArray() to copy the elements a sub-array views into a new array, held
        /// in a new DSNewPointer block laid out as data of the matching array type
        /// (<see cref="GetArrayTypeFromSubArrayType"/>). The caller owns the copy, as for
        /// <see cref="CopyNativeData"/>.
        /// </summary>
        /// <param name="type">The sub-array type.</param>
        /// <param name="data">The sub-array data.</param>
        /// <param name="copy">The copy.</param>
        public void CopyNativeSubArrayToArray(NativeDataType type, IntPtr data, out IntPtr copy)
        {
            MgErr error;
            try
            {
                error = _copyNativeSubArrayToArray(type.TdrPointer, data, out copy);
            }
            catch (Exception err)
            {
                Log.ReportError(2293209370u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGCopyNativeSubArrayToArray");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr CopyNativeSubStringToStringDelegate(TdrPointer subStringType, IntPtr subString, out IntPtr copy);

        /// <summary>
        /// Calls NCGCopyNativeSubStringToString() to copy the characters a sub-string views into a new string,
        /// held in a new DSNewPointer block laid out as data of the matching string type
        /// (<see cref="GetStringTypeFromSubStringType"/>). The caller owns the copy, as for
        /// <see cref="CopyNativeData"/>.
        /// </summary>
        /// <param name="type">The sub-string type.</param>
        /// <param name="data">The sub-string data.</param>
        /// <param name="copy">The copy.</param>
        public void CopyNativeSubStringToString(NativeDataType type, IntPtr data, out IntPtr copy)
        {
            MgErr error;
            try
            {
                error = _copyNativeSubStringToString(type.TdrPointer, data, out copy);
            }
            catch (Exception err)
            {
                Log.ReportError(2782725881u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGCopyNativeSubStringToString");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr ConvertSubArrayToArrayDelegate(TdrPointer subArrayType, IntPtr subArray, out IntPtr arrayHandle);

        /// <summary>
        /// Calls NCGConvertSubArrayToArray() to copy the elements a sub-array views into a new array handle
        /// (dimension sizes followed by the elements). The caller owns the handle and frees it with
        /// <see cref="DSDisposeHandle"/>.
        /// </summary>
        /// <param name="subArrayType">The sub-array type.</param>
        /// <param name="subArray">The sub-array data.</param>
        /// <param name="arrayHandle">The new array handle.</param>
        public void ConvertSubArrayToArray(TdrPointer subArrayType, IntPtr subArray, out IntPtr arrayHandle)
        {
            MgErr error;
            try
            {
                error = _convertSubArrayToArray(subArrayType, subArray, out arrayHandle);
            }
            catch (Exception err)
            {
                Log.ReportError(2720568052u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGConvertSubArrayToArray");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr ConvertSubStringToStringDelegate(TdrPointer subStringType, IntPtr subString, out IntPtr stringHandle);

        /// <summary>
        /// Calls NCGConvertSubStringToString() to copy the characters a sub-string views into a new string
        /// handle (an int32 byte count followed by the UTF-8 bytes). The caller owns the handle and frees it
        /// with <see cref="DSDisposeHandle"/>.
        /// </summary>
        /// <param name="subStringType">The sub-string type.</param>
        /// <param name="subString">The sub-string data.</param>
        /// <param name="stringHandle">The new string handle.</param>
        public void ConvertSubStringToString(TdrPointer subStringType, IntPtr subString, out IntPtr stringHandle)
        {
            MgErr error;
            try
            {
                error = _convertSubStringToString(subStringType, subString, out stringHandle);
            }
            catch (Exception err)
            {
                Log.ReportError(1902408388u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGConvertSubStringToString");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetArrayInformationDelegate(IntPtr arrayData, out int rank, out IntPtr sizes, out int subTypeCount, out IntPtr subTypes);

        /// <summary>
        /// Calls NCGGetArrayInformation() to get the current dimension sizes of an array and its sub-types.
        /// The runtime returns the sizes (rank int32 values) and the sub-types (new descriptors, which the
        /// returned <see cref="NativeDataType"/>s own) in DSNewPointer blocks that are freed here.
        /// </summary>
        /// <param name="arrayHandle">The array data, as the array copiers pass it: the place that holds the
        /// array's handle.</param>
        /// <param name="sizes">The size of each dimension.</param>
        /// <param name="subTypes">The sub-types the runtime reports.</param>
        public void GetArrayInformation(IntPtr arrayHandle, out int[] sizes, out NativeDataType[] subTypes)
        {
            MgErr error;
            int rank;
            IntPtr nativeSizes;
            int subTypeCount;
            IntPtr nativeSubTypes;
            try
            {
                error = _getArrayInformation(arrayHandle, out rank, out nativeSizes, out subTypeCount, out nativeSubTypes);
            }
            catch (Exception err)
            {
                Log.ReportError(2985515744u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }

            // Both blocks are taken over before the error is checked, so nothing leaks either way.
            sizes = new int[nativeSizes == IntPtr.Zero ? 0 : Math.Max(0, rank)];
            if (sizes.Length > 0)
            {
                Marshal.Copy(nativeSizes, sizes, 0, sizes.Length);
            }
            FreeNativeBlock(nativeSizes);

            subTypes = new NativeDataType[nativeSubTypes == IntPtr.Zero ? 0 : Math.Max(0, subTypeCount)];
            for (int i = 0; i < subTypes.Length; ++i)
            {
                var tdr = Marshal.PtrToStructure<TdrPointer>(nativeSubTypes + i * Marshal.SizeOf<TdrPointer>());
                subTypes[i] = new NativeDataType(tdr, this);
            }
            FreeNativeBlock(nativeSubTypes);

            error.ThrowIfError("NCGGetArrayInformation");
        }

        /// <summary>
        /// Copies the elements of an array from native memory into the managed array passed in as the current
        /// data, reusing it. That array tells the element type: the copy is made only when fast copying is
        /// allowed and the current data is an array of the same rank and dimension sizes whose elements are
        /// blittable and have the native element size. Otherwise nothing is copied, success is false and the
        /// caller reads the elements one by one.
        /// </summary>
        /// <param name="data">The first element in native memory.</param>
        /// <param name="elementSize">The native size of one element.</param>
        /// <param name="sizes">The size of each dimension.</param>
        /// <param name="currentData">The current managed value, to be reused.</param>
        /// <param name="canFastCopy">Whether the elements may be copied as a block.</param>
        /// <param name="success">Whether the elements were copied.</param>
        /// <returns>The filled array, or null when nothing was copied.</returns>
        public unsafe object DSPtrToArray(IntPtr data, int elementSize, int[] sizes, object currentData, bool canFastCopy, out bool success)
        {
            success = false;
            var currentArray = currentData as Array;
            if (!canFastCopy || currentArray == null || sizes == null || currentArray.Rank != sizes.Length)
            {
                return null;
            }
            for (int i = 0; i < sizes.Length; ++i)
            {
                if (currentArray.GetLength(i) != sizes[i])
                {
                    return null;
                }
            }
            if (currentArray.Length == 0)
            {
                success = true;
                return currentArray;
            }
            if (data == IntPtr.Zero || GetManagedElementSize(currentArray) != elementSize)
            {
                return null;
            }

            GCHandle pinnedArray;
            try
            {
                pinnedArray = GCHandle.Alloc(currentArray, GCHandleType.Pinned);
            }
            catch (ArgumentException)
            {
                // The elements are not blittable.
                return null;
            }
            try
            {
                long byteCount = (long)currentArray.Length * elementSize;
                Buffer.MemoryCopy(data.ToPointer(), pinnedArray.AddrOfPinnedObject().ToPointer(), byteCount, byteCount);
            }
            finally
            {
                pinnedArray.Free();
            }
            success = true;
            return currentArray;
        }

        /// <summary>
        /// Copies the elements of a managed array into native memory as a block. Elements that are not already
        /// of the fast-copy type (e.g. boxed values in an object array) are first unboxed into an array of that
        /// type.
        /// </summary>
        /// <param name="destination">Where the first element goes in native memory.</param>
        /// <param name="data">The managed array.</param>
        /// <param name="fastCopyType">The blittable element type whose layout matches the native elements.</param>
        public unsafe void CopyArrayData(IntPtr destination, Array data, Type fastCopyType)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            Array source = data;
            if (data.GetType().GetElementType() != fastCopyType)
            {
                var lengths = new int[data.Rank];
                for (int i = 0; i < lengths.Length; ++i)
                {
                    lengths[i] = data.GetLength(i);
                }
                source = Array.CreateInstance(fastCopyType, lengths);
                // Array.Copy unboxes each element and throws InvalidCastException for a wrong type.
                Array.Copy(data, source, data.Length);
            }

            GCHandle pinnedArray = GCHandle.Alloc(source, GCHandleType.Pinned);
            try
            {
                long byteCount = (long)source.Length * GetManagedElementSize(source);
                Buffer.MemoryCopy(pinnedArray.AddrOfPinnedObject().ToPointer(), destination.ToPointer(), byteCount, byteCount);
            }
            finally
            {
                pinnedArray.Free();
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr SetArrayDimDelegate(IntPtr arrayData, [In] DimInfo[] dims, int rank);

        /// <summary>
        /// Calls NCGSetArrayDim() to set the dimension sizes of an array to the sizes of the given dimension
        /// information.
        /// </summary>
        /// <param name="buffer">The array data: the place that holds the array's handle.</param>
        /// <param name="dims">One entry per dimension.</param>
        public void SetArrayDim(IntPtr buffer, DimInfo[] dims)
        {
            MgErr error;
            try
            {
                error = _setArrayDim(buffer, dims, dims == null ? 0 : dims.Length);
            }
            catch (Exception err)
            {
                Log.ReportError(3670632612u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGSetArrayDim");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr SetArrayDimsDelegate(IntPtr arrayData, [In] DimInfo[] dimInfos, [In] int[] dims, int rank);

        /// <summary>
        /// Calls NCGSetArrayDims() to write the dimension sizes of an array after its elements were written.
        /// Missing sizes count as 0, so passing no sizes makes the array empty.
        /// </summary>
        /// <param name="buffer">The array data: the place that holds the array's handle.</param>
        /// <param name="dimInfos">The dimension information of the array type, or null when every dimension is
        /// variable.</param>
        /// <param name="dims">The size of each dimension.</param>
        public void SetArrayDims(IntPtr buffer, DimInfo[] dimInfos, int[] dims)
        {
            int rank = Math.Max(dims == null ? 0 : dims.Length, dimInfos == null ? 0 : dimInfos.Length);
            var paddedDims = new int[rank];
            if (dims != null)
            {
                Array.Copy(dims, paddedDims, dims.Length);
            }

            MgErr error;
            try
            {
                error = _setArrayDims(buffer, dimInfos, paddedDims, rank);
            }
            catch (Exception err)
            {
                Log.ReportError(3942143408u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGSetArrayDims");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr ValidateArrayDimsDelegate(
            IntPtr arrayData,
            [In] int[] dims,
            [In] DimInfo[] dimInfos,
            int rank,
            long sizeOfRankSizes,
            long dataOffset,
            int elementSize,
            int reservedA,
            int reservedB,
            int validOnly);

        /// <summary>
        /// Calls NCGValidateArrayDims() to check the dimensions of the managed data against the array type's
        /// fixed and bounded dimensions and to make the array's handle large enough for the elements about to
        /// be written.
        /// </summary>
        /// <param name="buffer">The array data: the place that holds the array's handle.</param>
        /// <param name="data">The managed array whose dimensions are checked.</param>
        /// <param name="dimInfos">The dimension information of the array type, or null when every dimension is
        /// variable.</param>
        /// <param name="sizeOfRankSizes">The number of bytes the dimension sizes take (4 per dimension).</param>
        /// <param name="dataOffset">The offset of the first element from the start of the array's block.</param>
        /// <param name="elementSize">The native size of one element.</param>
        /// <param name="reservedA">Passed through to the runtime unchanged (callers pass 0).</param>
        /// <param name="reservedB">Passed through to the runtime unchanged (callers pass 0).</param>
        /// <param name="validOnly">True: data that does not fit a fixed or bounded dimension is an error.
        /// False or null: such data is cut to the dimension.</param>
        public void ValidateArrayDims(IntPtr buffer, object data, DimInfo[] dimInfos, long sizeOfRankSizes, long dataOffset, int elementSize, int reservedA, int reservedB, bool? validOnly)
        {
            var array = data as Array;
            if (array == null)
            {
                throw new ArgumentException("The data of an array must be an array.", "data");
            }
            if (dimInfos != null && dimInfos.Length != array.Rank)
            {
                throw new ArgumentException("The data does not have the rank of the array type.", "data");
            }
            var dims = new int[array.Rank];
            for (int i = 0; i < dims.Length; ++i)
            {
                dims[i] = array.GetLength(i);
            }

            MgErr error;
            try
            {
                error = _validateArrayDims(buffer, dims, dimInfos, dims.Length, sizeOfRankSizes, dataOffset, elementSize, reservedA, reservedB, validOnly == true ? 1 : 0);
            }
            catch (Exception err)
            {
                Log.ReportError(4136085595u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGValidateArrayDims");
        }

        #endregion

        #region Variants

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetInnerTypeAndDataPtrOfVariantDelegate(IntPtr variant, out TdrPointer innerType, out IntPtr dataPointer);

        /// <summary>
        /// Calls NCGGetInnerTypeAndDataPtrOfVariant() to get the type of the data a variant holds (void for an
        /// empty variant) and a pointer to that data inside the variant, valid as long as the variant is
        /// unchanged. The returned type is a new descriptor that the caller owns.
        /// </summary>
        /// <param name="variant">The variant data.</param>
        /// <param name="dataPointer">The data the variant holds.</param>
        /// <returns>The type of that data.</returns>
        public NativeDataType GetInnerTypeAndDataPtrOfVariant(IntPtr variant, out IntPtr dataPointer)
        {
            MgErr error;
            TdrPointer innerType;
            try
            {
                error = _getInnerTypeAndDataPtrOfVariant(variant, out innerType, out dataPointer);
            }
            catch (Exception err)
            {
                Log.ReportError(3850021062u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGGetInnerTypeAndDataPtrOfVariant");
            return new NativeDataType(innerType, this);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr SetVariantInnerTypeAndInflateDefaultDataDelegate(
            IntPtr variant,
            NativeLVContext context,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string jsonInnerType);

        /// <summary>
        /// Calls NCGSetVariantInnerTypeAndInflateDefaultData() to make a variant hold the default data of the
        /// given type, dropping what it held before (attributes included). The type crosses as the JSON type
        /// text that the serializer writes for it.
        /// </summary>
        /// <param name="variant">The variant data.</param>
        /// <param name="context">The context whose application resolves named types.</param>
        /// <param name="innerType">The type the variant is to hold.</param>
        /// <param name="serializer">The serializer that writes the JSON type text.</param>
        /// <param name="typeInfo">The runtime type information the serializer uses.</param>
        public void SetVariantInnerTypeAndInflateDefaultData(IntPtr variant, NativeLVContext context, NIType innerType, IJsonTypeSerialization serializer, IJsonSourceBasedTypeInfo typeInfo)
        {
            string jsonInnerType = serializer.BasicTypeFromNIType(innerType, typeInfo);

            MgErr error;
            try
            {
                error = _setVariantInnerTypeAndInflateDefaultData(variant, context, jsonInnerType);
            }
            catch (Exception err)
            {
                Log.ReportError(2608050277u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGSetVariantInnerTypeAndInflateDefaultData");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr CreateVariantDelegate(out IntPtr variant);

        /// <summary>
        /// Calls NCGCreateVariant() to allocate a new, empty variant (a DSNewPointer block laid out as variant
        /// data). It is meant to become an attribute value: <see cref="AddAttributeToVariant"/> takes it over.
        /// </summary>
        /// <returns>The new variant data.</returns>
        public IntPtr CreateVariant()
        {
            MgErr error;
            IntPtr variant;
            try
            {
                error = _createVariant(out variant);
            }
            catch (Exception err)
            {
                Log.ReportError(2772029722u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGCreateVariant");
            return variant;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetNamesAndValuePtrsOfVariantAttributesDelegate(IntPtr variant, out int count, out IntPtr names, out IntPtr values);

        /// <summary>
        /// Calls NCGGetNamesAndValuePtrsOfVariantAttributes() to get the attributes of a variant: their names
        /// and copies of their values, each value being variant data of its own. The caller frees the value
        /// copies with <see cref="DeallocateCopiedAttributes"/>; the name and value lists (DSNewPointer blocks)
        /// are freed here.
        /// </summary>
        /// <param name="variant">The variant data.</param>
        /// <param name="names">The attribute names.</param>
        /// <param name="valuePtrs">The copied attribute values.</param>
        /// <param name="numberOfPairs">The number of attributes.</param>
        public void GetNamesAndValuePtrsOfVariantAttributes(IntPtr variant, out string[] names, out IntPtr[] valuePtrs, out int numberOfPairs)
        {
            MgErr error;
            int count;
            IntPtr nativeNames;
            IntPtr nativeValues;
            try
            {
                error = _getNamesAndValuePtrsOfVariantAttributes(variant, out count, out nativeNames, out nativeValues);
            }
            catch (Exception err)
            {
                Log.ReportError(2059066700u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }

            names = TakeNativeStringArray(nativeNames, count);
            valuePtrs = new IntPtr[nativeValues == IntPtr.Zero ? 0 : Math.Max(0, count)];
            if (valuePtrs.Length > 0)
            {
                Marshal.Copy(nativeValues, valuePtrs, 0, valuePtrs.Length);
            }
            FreeNativeBlock(nativeValues);
            numberOfPairs = Math.Min(names.Length, valuePtrs.Length);

            error.ThrowIfError("NCGGetNamesAndValuePtrsOfVariantAttributes");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr DeallocateCopiedAttributesDelegate([In] IntPtr[] valuePtrs, int count);

        /// <summary>
        /// Calls NCGDeallocateCopiedAttributes() to free the attribute value copies that
        /// <see cref="GetNamesAndValuePtrsOfVariantAttributes"/> returned.
        /// </summary>
        /// <param name="valuePtrs">The copied attribute values.</param>
        /// <param name="numberOfPairs">The number of values.</param>
        public void DeallocateCopiedAttributes(IntPtr[] valuePtrs, int numberOfPairs)
        {
            MgErr error;
            try
            {
                error = _deallocateCopiedAttributes(valuePtrs, numberOfPairs);
            }
            catch (Exception err)
            {
                Log.ReportError(4053083404u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGDeallocateCopiedAttributes");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr AddAttributeToVariantDelegate(IntPtr variant, [In] IntPtr[] names, [In] IntPtr[] valuePtrs, int count);

        /// <summary>
        /// Calls NCGAddAttributeToVariant() to give a variant the named attributes. The runtime copies the
        /// names and takes over the values, which must come from <see cref="CreateVariant"/>; an attribute of
        /// the same name is replaced.
        /// </summary>
        /// <param name="variant">The variant data.</param>
        /// <param name="names">The attribute names.</param>
        /// <param name="valuePtrs">The attribute values.</param>
        /// <param name="numberOfPairs">The number of attributes.</param>
        public void AddAttributeToVariant(IntPtr variant, string[] names, IntPtr[] valuePtrs, int numberOfPairs)
        {
            IntPtr[] nativeNames = StringsToNative(names);
            try
            {
                MgErr error;
                try
                {
                    error = _addAttributeToVariant(variant, nativeNames, valuePtrs, numberOfPairs);
                }
                catch (Exception err)
                {
                    Log.ReportError(1239518229u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                    throw;
                }
                error.ThrowIfError("NCGAddAttributeToVariant");
            }
            finally
            {
                FreeNativeStrings(nativeNames);
            }
        }

        #endregion

        #region Paths

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr ReadNativePathDelegate(IntPtr pathData, out NativePathType pathType, out int count, out IntPtr components);

        /// <summary>
        /// Calls NCGReadNativePath() to split path data into its kind and components. The component list (a
        /// DSNewPointer block of strings) is freed here.
        /// </summary>
        /// <param name="buffer">The path data.</param>
        /// <param name="pathType">The kind of path.</param>
        /// <param name="components">The components (none for NotAPath).</param>
        public void ReadNativePath(IntPtr buffer, out NativePathType pathType, out string[] components)
        {
            MgErr error;
            int count;
            IntPtr nativeComponents;
            try
            {
                error = _readNativePath(buffer, out pathType, out count, out nativeComponents);
            }
            catch (Exception err)
            {
                Log.ReportError(4208735792u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            components = TakeNativeStringArray(nativeComponents, count);
            error.ThrowIfError("NCGReadNativePath");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr WriteNativePathDelegate(IntPtr pathData, NativePathType pathType, [In] IntPtr[] components, int count);

        /// <summary>
        /// Calls NCGWriteNativePath() to replace path data with a path of the given kind and components.
        /// </summary>
        /// <param name="buffer">The path data.</param>
        /// <param name="pathType">The kind of path.</param>
        /// <param name="components">The components (null or empty for NotAPath).</param>
        public void WriteNativePath(IntPtr buffer, NativePathType pathType, string[] components)
        {
            IntPtr[] nativeComponents = StringsToNative(components);
            try
            {
                MgErr error;
                try
                {
                    error = _writeNativePath(buffer, pathType, nativeComponents, nativeComponents.Length);
                }
                catch (Exception err)
                {
                    Log.ReportError(3454239604u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                    throw;
                }
                error.ThrowIfError("NCGWriteNativePath");
            }
            finally
            {
                FreeNativeStrings(nativeComponents);
            }
        }

        #endregion

        #region Refnums

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr CreateRefnumDelegate(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string name,
            RefnumKind kind,
            out IntPtr refnum);

        /// <summary>
        /// Calls NCGCreateRefnum() to create a refnum object of the given kind and name. The caller stores the
        /// returned object in refnum data, which then owns it.
        /// </summary>
        /// <param name="name">The name (the tag).</param>
        /// <param name="kind">The kind of refnum.</param>
        /// <param name="refnum">The new refnum object.</param>
        public void CreateRefnum(string name, RefnumKind kind, out IntPtr refnum)
        {
            MgErr error;
            try
            {
                error = _createRefnum(name, kind, out refnum);
            }
            catch (Exception err)
            {
                Log.ReportError(2110100661u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGCreateRefnum");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr ExtractNameFromRefObjDelegate(IntPtr refnumData, out IntPtr nameHandle);

        /// <summary>
        /// Calls NCGExtractNameFromRefObj() to get the name handle (an int32 byte count followed by the UTF-8
        /// bytes) of the refnum object held by refnum data, and reads it with the given reader. The handle
        /// belongs to the refnum object and is not freed.
        /// </summary>
        /// <param name="buffer">The refnum data.</param>
        /// <param name="readName">Reads a string handle.</param>
        /// <returns>The name.</returns>
        public string ExtractNameFromRefObj(IntPtr buffer, Func<IntPtr, string> readName)
        {
            MgErr error;
            IntPtr nameHandle;
            try
            {
                error = _extractNameFromRefObj(buffer, out nameHandle);
            }
            catch (Exception err)
            {
                Log.ReportError(2590725995u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGExtractNameFromRefObj");
            return readName(nameHandle);
        }

        #endregion

        #region Class Data

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr AllocateCookieForClassDataItemDelegate(IntPtr classData, out ClassDataMagicCookie cookie);

        /// <summary>
        /// Calls NCGAllocateCookieForClassDataItem() to keep a copy of class data in the runtime under a new
        /// cookie (never 0). The caller releases it with <see cref="ReleaseClassDataCookie"/>.
        /// </summary>
        /// <param name="buffer">The class data.</param>
        /// <returns>The cookie.</returns>
        internal ClassDataMagicCookie AllocateCookieForClassDataItem(IntPtr buffer)
        {
            MgErr error;
            ClassDataMagicCookie cookie;
            try
            {
                error = _allocateCookieForClassDataItem(buffer, out cookie);
            }
            catch (Exception err)
            {
                Log.ReportError(2197692086u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGAllocateCookieForClassDataItem");
            return cookie;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr MarshalClassDataItemDelegate(ClassDataMagicCookie cookie, TdrPointer tdr, IntPtr classData);

        /// <summary>
        /// Calls NCGMarshalClassDataItem() to write a copy of the class data kept under a cookie into class
        /// data of the given type. The cookie stays valid.
        /// </summary>
        /// <param name="cookie">The cookie.</param>
        /// <param name="tdr">The type of the class data.</param>
        /// <param name="buffer">The class data to write.</param>
        internal void MarshalClassDataItem(ClassDataMagicCookie cookie, TdrPointer tdr, IntPtr buffer)
        {
            MgErr error;
            try
            {
                error = _marshalClassDataItem(cookie, tdr, buffer);
            }
            catch (Exception err)
            {
                Log.ReportError(2619531103u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGMarshalClassDataItem");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetClassNameFromCookieDelegate(ClassDataMagicCookie cookie, out IntPtr className);

        /// <summary>
        /// Calls NCGGetClassNameFromCookie() to get the qualified name of the class of the data kept under a
        /// cookie. An error is logged and gives null, since this serves display strings.
        /// </summary>
        /// <param name="cookie">The cookie.</param>
        /// <returns>The class name, or null.</returns>
        internal string GetClassNameFromCookie(ClassDataMagicCookie cookie)
        {
            MgErr error;
            IntPtr className;
            try
            {
                error = _getClassNameFromCookie(cookie, out className);
            }
            catch (Exception err)
            {
                Log.ReportError(1981269302u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            string result = TakeNativeString(className);
            if (error != MgErr.mgNoErr)
            {
                error.LogIfError(1935956730u, "NCGGetClassNameFromCookie");
                return null;
            }
            return result;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr ReleaseClassDataCookieDelegate(ClassDataMagicCookie cookie);

        /// <summary>
        /// Calls NCGReleaseClassDataCookie() to free the class data kept under a cookie. An error is logged,
        /// not thrown, because this runs from a finalizer.
        /// </summary>
        /// <param name="cookie">The cookie.</param>
        internal void ReleaseClassDataCookie(ClassDataMagicCookie cookie)
        {
            MgErr error;
            try
            {
                error = _releaseClassDataCookie(cookie);
            }
            catch (Exception err)
            {
                Log.ReportError(3294446553u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.LogIfError(1648888815u, "NCGReleaseClassDataCookie");
        }

        #endregion

        #region ActiveX Variants

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetActiveXVariantInformationDelegate(IntPtr externalData, out ActiveXVariantInformationStruct info);

        /// <summary>
        /// Calls NCGGetActiveXVariantInformation() to get the ActiveX variant held by external data: its type
        /// and a copy of it as a native VARIANT in COM task memory, which the caller owns.
        /// </summary>
        /// <param name="buffer">The external data.</param>
        /// <returns>The variant information.</returns>
        public ActiveXVariantInformationStruct GetActiveXVariantInformation(IntPtr buffer)
        {
            MgErr error;
            ActiveXVariantInformationStruct info;
            try
            {
                error = _getActiveXVariantInformation(buffer, out info);
            }
            catch (Exception err)
            {
                Log.ReportError(2841007800u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGGetActiveXVariantInformation");
            return info;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr SetActiveXVariantInformationDelegate(IntPtr externalData, [In] ref ActiveXVariantInformationStruct info);

        /// <summary>
        /// Calls NCGSetActiveXVariantInformation() to make external data hold a copy of the given ActiveX
        /// variant. The caller keeps its VARIANT block.
        /// </summary>
        /// <param name="buffer">The external data.</param>
        /// <param name="info">The variant information.</param>
        public void SetActiveXVariantInformation(IntPtr buffer, ActiveXVariantInformationStruct info)
        {
            MgErr error;
            try
            {
                error = _setActiveXVariantInformation(buffer, ref info);
            }
            catch (Exception err)
            {
                Log.ReportError(3948516262u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGSetActiveXVariantInformation");
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Reads a null-terminated UTF-8 string that the runtime allocated with DSNewPointer and frees it.
        /// </summary>
        private string TakeNativeString(IntPtr nativeString)
        {
            if (nativeString == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                return Utf8Marshaler.NativeToString(nativeString);
            }
            finally
            {
                FreeNativeBlock(nativeString);
            }
        }

        /// <summary>
        /// Reads a DSNewPointer block of count string pointers (each as for TakeNativeString) and frees the
        /// strings and the block. A null block gives an empty array.
        /// </summary>
        private string[] TakeNativeStringArray(IntPtr nativeStrings, int count)
        {
            if (nativeStrings == IntPtr.Zero)
            {
                return Array.Empty<string>();
            }
            try
            {
                var pointers = new IntPtr[Math.Max(0, count)];
                Marshal.Copy(nativeStrings, pointers, 0, pointers.Length);
                var strings = new string[pointers.Length];
                for (int i = 0; i < pointers.Length; ++i)
                {
                    strings[i] = TakeNativeString(pointers[i]);
                }
                return strings;
            }
            finally
            {
                FreeNativeBlock(nativeStrings);
            }
        }

        /// <summary>
        /// Frees a block that the runtime handed over; a failure is logged, so that reading the results
        /// goes on.
        /// </summary>
        private void FreeNativeBlock(IntPtr block)
        {
            if (block == IntPtr.Zero)
            {
                return;
            }
            MgErr error;
            try
            {
                error = _dsDisposePointer(block);
            }
            catch (Exception err)
            {
                Log.ReportError(1235653270u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.LogIfError(3859632395u, "DSDisposePointer");
        }

        /// <summary>
        /// Converts strings to null-terminated UTF-8 copies in unmanaged memory (IntPtr.Zero for a null string);
        /// a null array gives an empty one. Free them with FreeNativeStrings.
        /// </summary>
        private static IntPtr[] StringsToNative(string[] strings)
        {
            if (strings == null)
            {
                return Array.Empty<IntPtr>();
            }
            var marshaler = Utf8Marshaler.GetInstance(string.Empty);
            var nativeStrings = new IntPtr[strings.Length];
            try
            {
                for (int i = 0; i < strings.Length; ++i)
                {
                    nativeStrings[i] = marshaler.MarshalManagedToNative(strings[i]);
                }
            }
            catch
            {
                FreeNativeStrings(nativeStrings);
                throw;
            }
            return nativeStrings;
        }

        /// <summary>
        /// Frees the strings that StringsToNative made.
        /// </summary>
        private static void FreeNativeStrings(IntPtr[] nativeStrings)
        {
            var marshaler = Utf8Marshaler.GetInstance(string.Empty);
            foreach (IntPtr nativeString in nativeStrings)
            {
                if (nativeString != IntPtr.Zero)
                {
                    marshaler.CleanUpNativeData(nativeString);
                }
            }
        }

        /// <summary>
        /// The number of bytes one element of a managed array takes: exact for primitive element types (a
        /// bool is one byte), the marshaled size for other (blittable) value types.
        /// </summary>
        private static int GetManagedElementSize(Array array)
        {
            Type elementType = array.GetType().GetElementType();
            if (elementType.IsPrimitive)
            {
                return array.Length == 0 ? 0 : Buffer.ByteLength(array) / array.Length;
            }
            if (!elementType.IsValueType)
            {
                return -1;
            }
            return Marshal.SizeOf(elementType);
        }

        #endregion

        /// <summary>
        /// Initializes the entry point delegates for this library.
        /// </summary>
        private void InitializeEntryPointDelegates()
        {
            // Each string must match the export name in the native runtime library exactly. The
            // resulting delegates are held in fields for the lifetime of the library.
            _dsNewHandle = NativeInstance.LoadFunction<DSNewHandleDelegate>
                ("DSNewHandle");
            _dsGetHandleSize = NativeInstance.LoadFunction<DSGetHandleSizeDelegate>
                ("DSGetHandleSize");
            _dsDisposeHandle = NativeInstance.LoadFunction<DSDisposeHandleDelegate>
                ("DSDisposeHandle");
            _dsNewPointer = NativeInstance.LoadFunction<DSNewPointerDelegate>
                ("DSNewPointer");
            _dsDisposePointer = NativeInstance.LoadFunction<DSDisposePointerDelegate>
                ("DSDisposePointer");

            _getNativeDataTypeTypeCode = NativeInstance.LoadFunction<GetNativeDataTypeTypeCodeDelegate>
                ("NCGGetNativeDataTypeTypeCode");
            _getMeasurementDataFlavor = NativeInstance.LoadFunction<GetMeasurementDataFlavorDelegate>
                ("NCGGetMeasurementDataFlavor");
            _getNativeDataTypeArrayRank = NativeInstance.LoadFunction<GetNativeDataTypeArrayRankDelegate>
                ("NCGGetNativeDataTypeArrayRank");
            _getNativeDataTypeName = NativeInstance.LoadFunction<GetNativeDataTypeNameDelegate>
                ("NCGGetNativeDataTypeName");
            _getNativeDataTypeKey = NativeInstance.LoadFunction<GetNativeDataTypeKeyDelegate>
                ("NCGGetNativeDataTypeKey");
            _getNativeDataSize = NativeInstance.LoadFunction<GetNativeDataSizeDelegate>
                ("NCGGetNativeDataSize");
            _getNativeDataTypeElementType = NativeInstance.LoadFunction<GetNativeDataTypeElementTypeDelegate>
                ("NCGGetNativeDataTypeElementType");
            _getNativeDataTypeNumberOfElements = NativeInstance.LoadFunction<GetNativeDataTypeNumberOfElementsDelegate>
                ("NCGGetNativeDataTypeNumberOfElements");
            _getNativeDataSpaceAlignmentOffset = NativeInstance.LoadFunction<GetNativeDataSpaceAlignmentOffsetDelegate>
                ("NCGGetNativeDataSpaceAlignmentOffset");
            _isDataValueReferenceExternal = NativeInstance.LoadFunction<IsDataValueReferenceExternalDelegate>
                ("NCGIsDataValueReferenceExternal");
            _copyNativeDataType = NativeInstance.LoadFunction<CopyNativeDataTypeDelegate>
                ("NCGCopyNativeDataType");
            _deleteNativeType = NativeInstance.LoadFunction<DeleteNativeTypeDelegate>
                ("NCGDeleteNativeType");
            _getArrayTypeFromSubArrayType = NativeInstance.LoadFunction<GetArrayTypeFromSubArrayTypeDelegate>
                ("NCGGetArrayTypeFromSubArrayType");
            _getStringTypeFromSubStringType = NativeInstance.LoadFunction<GetStringTypeFromSubStringTypeDelegate>
                ("NCGGetStringTypeFromSubStringType");
            _getEnumInfo = NativeInstance.LoadFunction<GetEnumInfoDelegate>
                ("NCGGetEnumInfo");
            _getRefnumFlavor = NativeInstance.LoadFunction<GetRefnumFlavorDelegate>
                ("NCGGetRefnumFlavor");
            _hasTypedef = NativeInstance.LoadFunction<HasTypedefDelegate>
                ("NCGHasTypedef");
            _getTypedefName = NativeInstance.LoadFunction<GetTypedefNameDelegate>
                ("NCGGetTypedefName");
            _getNativeDataTypeAssemblyQualifiedName = NativeInstance.LoadFunction<GetNativeDataTypeAssemblyQualifiedNameDelegate>
                ("NCGGetNativeDataTypeAssemblyQualifiedName");
            _getExternalDataTypeKind = NativeInstance.LoadFunction<GetExternalDataTypeKindDelegate>
                ("NCGGetExternalDataTypeKind");
            _getFixedPointInfo = NativeInstance.LoadFunction<GetFixedPointInfoDelegate>
                ("NCGGetFixedPointInfo");
            _getArrayInfo = NativeInstance.LoadFunction<GetArrayInfoDelegate>
                ("NCGGetArrayInfo");
            _createNativeDataTypeFromJsonFlatTDR = NativeInstance.LoadFunction<CreateNativeDataTypeFromJsonFlatTDRDelegate>
                ("NCGCreateNativeDataTypeFromJsonFlatTDR");
            _unflattenNativeDataType = NativeInstance.LoadFunction<UnflattenNativeDataTypeDelegate>
                ("NCGUnflattenNativeDataType");

            _deflateNativeData = NativeInstance.LoadFunction<DeflateNativeDataDelegate>
                ("NCGDeflateNativeData");
            _copyNativeData = NativeInstance.LoadFunction<CopyNativeDataDelegate>
                ("NCGCopyNativeData");
            _copyNativeSubArrayToArray = NativeInstance.LoadFunction<CopyNativeSubArrayToArrayDelegate>
                ("NCGCopyNativeSubArrayToArray");
            _copyNativeSubStringToString = NativeInstance.LoadFunction<CopyNativeSubStringToStringDelegate>
                ("NCGCopyNativeSubStringToString");
            _convertSubArrayToArray = NativeInstance.LoadFunction<ConvertSubArrayToArrayDelegate>
                ("NCGConvertSubArrayToArray");
            _convertSubStringToString = NativeInstance.LoadFunction<ConvertSubStringToStringDelegate>
                ("NCGConvertSubStringToString");
            _getArrayInformation = NativeInstance.LoadFunction<GetArrayInformationDelegate>
                ("NCGGetArrayInformation");
            _setArrayDim = NativeInstance.LoadFunction<SetArrayDimDelegate>
                ("NCGSetArrayDim");
            _setArrayDims = NativeInstance.LoadFunction<SetArrayDimsDelegate>
                ("NCGSetArrayDims");
            _validateArrayDims = NativeInstance.LoadFunction<ValidateArrayDimsDelegate>
                ("NCGValidateArrayDims");

            _getInnerTypeAndDataPtrOfVariant = NativeInstance.LoadFunction<GetInnerTypeAndDataPtrOfVariantDelegate>
                ("NCGGetInnerTypeAndDataPtrOfVariant");
            _setVariantInnerTypeAndInflateDefaultData = NativeInstance.LoadFunction<SetVariantInnerTypeAndInflateDefaultDataDelegate>
                ("NCGSetVariantInnerTypeAndInflateDefaultData");
            _createVariant = NativeInstance.LoadFunction<CreateVariantDelegate>
                ("NCGCreateVariant");
            _getNamesAndValuePtrsOfVariantAttributes = NativeInstance.LoadFunction<GetNamesAndValuePtrsOfVariantAttributesDelegate>
                ("NCGGetNamesAndValuePtrsOfVariantAttributes");
            _deallocateCopiedAttributes = NativeInstance.LoadFunction<DeallocateCopiedAttributesDelegate>
                ("NCGDeallocateCopiedAttributes");
            _addAttributeToVariant = NativeInstance.LoadFunction<AddAttributeToVariantDelegate>
                ("NCGAddAttributeToVariant");

            _readNativePath = NativeInstance.LoadFunction<ReadNativePathDelegate>
                ("NCGReadNativePath");
            _writeNativePath = NativeInstance.LoadFunction<WriteNativePathDelegate>
                ("NCGWriteNativePath");

            _createRefnum = NativeInstance.LoadFunction<CreateRefnumDelegate>
                ("NCGCreateRefnum");
            _extractNameFromRefObj = NativeInstance.LoadFunction<ExtractNameFromRefObjDelegate>
                ("NCGExtractNameFromRefObj");

            _allocateCookieForClassDataItem = NativeInstance.LoadFunction<AllocateCookieForClassDataItemDelegate>
                ("NCGAllocateCookieForClassDataItem");
            _marshalClassDataItem = NativeInstance.LoadFunction<MarshalClassDataItemDelegate>
                ("NCGMarshalClassDataItem");
            _getClassNameFromCookie = NativeInstance.LoadFunction<GetClassNameFromCookieDelegate>
                ("NCGGetClassNameFromCookie");
            _releaseClassDataCookie = NativeInstance.LoadFunction<ReleaseClassDataCookieDelegate>
                ("NCGReleaseClassDataCookie");

            _getActiveXVariantInformation = NativeInstance.LoadFunction<GetActiveXVariantInformationDelegate>
                ("NCGGetActiveXVariantInformation");
            _setActiveXVariantInformation = NativeInstance.LoadFunction<SetActiveXVariantInformationDelegate>
                ("NCGSetActiveXVariantInformation");
        }
    }
}
