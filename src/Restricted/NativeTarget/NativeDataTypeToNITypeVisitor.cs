/*
 * Converts a runtime NativeDataType description into the equivalent NIType. Visit stores the
 * result in the NIType property. ToNIType is the recursive entry point: it converts the core type
 * first, then applies any typedef name. ToNITypeCore dispatches on the native type code, and
 * clusters and arrays call back into ToNIType for their element types. The serializer passed to
 * the constructor is consulted only when a refnum is reached, so a visitor built with the
 * parameterless constructor fails on any type that contains a refnum.
 */
using System;
using System.Globalization;

using NationalInstruments;
using NationalInstruments.Compiler;
using NationalInstruments.DataTypes;

namespace NationalInstruments.Restricted.NativeTarget
{
    using NationalInstruments.NativeTarget.Runtime;
    using static NationalInstruments.NativeTarget.Runtime.NativeDataLibrary;
    using RefnumKind = NationalInstruments.RefnumKind;

    public class NativeDataTypeToNITypeVisitor
    {
        /// <summary>
        /// Source of the imported refnum helpers; null when the parameterless constructor was used.
        /// </summary>
        private readonly NativeJsonTypeSerialization _serializer;

        /// <summary>
        /// Holds the result of the most recent Visit call; it stays Unset until Visit first
        /// succeeds.
        /// </summary>
        public NIType NIType { get; private set; }

        /// <summary>
        /// Chains with a null serializer, so any refnum inside the visited type raises
        /// InvalidOperationException.
        /// </summary>
        public NativeDataTypeToNITypeVisitor() : this(null)
        {
        }

        public NativeDataTypeToNITypeVisitor(NativeJsonTypeSerialization serializer)
        {
            _serializer = serializer;
        }

        /// <summary>
        /// Shared by Visit and by the cluster and array converters, so typedef handling applies at
        /// every nesting level.
        /// </summary>
        private NIType ToNIType(NativeDataType nativeDataType)
        {
            var type = ToNITypeCore(nativeDataType);
            if (nativeDataType.HasTypedef)
            {
                var typedefName = nativeDataType.TypedefName;
                // A typedef named like the error typedef whose structure matches PFTypes.Error
                // becomes the canonical Error type instead of a new typedef wrapper, so error
                // clusters compare equal to PFTypes.Error.
                if ((typedefName == PFTypes.Error.GetTypedefName()) && type.EqualsWithoutModifiers(PFTypes.Error))
                {
                    type = PFTypes.Error;
                }
                else
                {
                    type = type.MakeTypedef(typedefName);
                }
            }
            return type;
        }

        private NIType ToNITypeCore(NativeDataType nativeDataType)
        {
            // A null type descriptor pointer yields Unset instead of an exception, and callers
            // then see an Unset type in that position.
            if (nativeDataType.TdrPointer.IsNull())
            {
                return NIType.Unset;
            }

            var nativeTypeCode = nativeDataType.NativeTypeCode;
            // The type codes from iB through cX, and from eB through eL, are tested as ranges, so
            // these checks depend on the declaration order of NativeTypeCode.
            if (nativeTypeCode >= NativeTypeCode.iB && nativeTypeCode <= NativeTypeCode.cX)
            {
                return ToNITypeFromNumeric(nativeTypeCode);
            }
            if (nativeTypeCode >= NativeTypeCode.eB && nativeTypeCode <= NativeTypeCode.eL)
            {
                return ToNITypeFromEnum(nativeDataType, nativeTypeCode);
            }

            switch (nativeTypeCode)
            {
                case NativeTypeCode.kVoid: return PFTypes.Void;
                case NativeTypeCode.boolCode: return PFTypes.Boolean;
                case NativeTypeCode.stringCode: return PFTypes.String;
                case NativeTypeCode.pathCode: return PFTypes.Path;
                case NativeTypeCode.arrayCode: return ToNITypeFromArray(nativeDataType);
                case NativeTypeCode.clusterCode: return ToNITypeFromCluster(nativeDataType);
                case NativeTypeCode.fxpCode: return ToNITypeFromFixedPoint(nativeDataType);
                case NativeTypeCode.cfpCode: return ToNITypeFromComplexFixedPoint(nativeDataType);
                case NativeTypeCode.lvVariantCode: return ToNITypeFromLvVariant(nativeDataType);
                case NativeTypeCode.measureDataCode: return ToNITypeFromMeasurementData(nativeDataType);
                case NativeTypeCode.refNumCode: return ToNITypeFromRefnum(nativeDataType);
                case NativeTypeCode.extDataCode: return ToNITypeFromExternalDataTypeKind(nativeDataType);
                // These two codes are recognized but deliberately rejected. Only codes absent from
                // every branch reach the "Unknown type" default.
                case NativeTypeCode.substringCode:
                case NativeTypeCode.subArrayCode:
                    throw new NotImplementedException("Unsupported type");
                default:
                    throw new NotImplementedException("Unknown type");
            }
        }

        /// <summary>
        /// Only the listed timestamp, waveform and digital flavors are mapped; any other flavor
        /// throws NotImplementedException.
        /// </summary>
        private static NIType ToNITypeFromMeasurementData(NativeDataType nativeDataType)
        {
            switch (nativeDataType.MeasurementDataFlavor)
            {
                case MeasurementDataFlavor.Timestamp: return PFTypes.Timestamp;
                case MeasurementDataFlavor.UniformFloat32Waveform: return PFTypes.SingleAnalogWaveform;
                case MeasurementDataFlavor.UniformFloat64Waveform: return PFTypes.DoubleAnalogWaveform;
                case MeasurementDataFlavor.UniformInt8Waveform: return PFTypes.Int8AnalogWaveform;
                case MeasurementDataFlavor.UniformInt16Waveform: return PFTypes.Int16AnalogWaveform;
                case MeasurementDataFlavor.UniformInt32Waveform: return PFTypes.Int32AnalogWaveform;
                case MeasurementDataFlavor.UniformInt64Waveform: return PFTypes.Int64AnalogWaveform;
                case MeasurementDataFlavor.UniformUInt8Waveform: return PFTypes.UInt8AnalogWaveform;
                case MeasurementDataFlavor.UniformUInt16Waveform: return PFTypes.UInt16AnalogWaveform;
                case MeasurementDataFlavor.UniformUInt32Waveform: return PFTypes.UInt32AnalogWaveform;
                case MeasurementDataFlavor.UniformUInt64Waveform: return PFTypes.UInt64AnalogWaveform;
                case MeasurementDataFlavor.UniformComplex64Waveform: return PFTypes.ComplexSingleAnalogWaveform;
                case MeasurementDataFlavor.UniformComplex128Waveform: return PFTypes.ComplexDoubleAnalogWaveform;
                case MeasurementDataFlavor.DigitalTable: return PFTypes.DigitalTable;
                case MeasurementDataFlavor.DigitalWaveform: return PFTypes.DigitalWaveform;
                default: throw new NotImplementedException("Unsupported type");
            }
        }

        private NIType ToNITypeFromRefnum(NativeDataType nativeDataType)
        {
            if(_serializer == null)
            {
                throw new InvalidOperationException("NativeJsonTypeSerialization is expected as the type serializer for refnums. It can be obtained from the host.");
            }

            // Helpers are tried in enumeration order, and reading Lazy.Value creates each helper
            // on first use. The first result that is not Unset wins, so a helper that does not
            // recognize the refnum must return Unset rather than throw.
            foreach (var helper in _serializer.ImportedRefnumHelpersForNativeDataTypeToNIType)
            {
                var resType = helper.Value.GetNIType(nativeDataType, _serializer);
                if (!resType.IsUnset())
                {
                    return resType;
                }
            }
            // Reached when the import list is empty or every helper returned Unset.
            throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture,"Don't know how to unflatten refnum type '{0}'.",nativeDataType.Name));
        }

        private static NIType ToNITypeFromExternalDataTypeKind(NativeDataType nativeDataType)
        {
            // Only the three ActiveX kinds are supported; every other external kind throws.
            switch (nativeDataType.ExternalDataTypeKind())
            {
                case ExternalDataTypeKind.ActiveXVariant: return NativeTargetTypes.ActiveXVariant;
                case ExternalDataTypeKind.ActiveXIDispatch: return NativeTargetTypes.ActiveXIDispatch;
                case ExternalDataTypeKind.ActiveXIUnknown: return NativeTargetTypes.ActiveXIUnknown;
                default: throw new NotImplementedException(string.Format("Unexpected external data type {0}.", nativeDataType.Name));
            }
        }

        /// <summary>
        /// Returns PFTypes.Variant for every native variant; the nativeDataType argument is not
        /// read.
        /// </summary>
        private static NIType ToNITypeFromLvVariant(NativeDataType nativeDataType)
        {
            return PFTypes.Variant;
        }

        private static NIType ToNITypeFromFixedPoint(NativeDataType nativeDataType)
        {
            var fpi = NativeRuntimeExecutionLibrary.Instance.GetFixedPointInfo(nativeDataType);
            // The NIType factory takes the total word length and the integer bit count. For
            // example, LeftBits 8 and RightBits 8 give a 16-bit word with 8 integer bits. Both
            // values are narrowed to short.
            NIType res = PFTypes.Factory.MakeFixedPoint(fpi.IsSigned, (short)(fpi.LeftBits + fpi.RightBits), (short)fpi.LeftBits);
            // Only types whose fixed-point info reports IncludeOverflow get the extra flag; all
            // others are returned as built.
            if (fpi.IncludeOverflow)
            {
                // This sets the undocumented CG flag that not all overflow types
                // are supported.
                res = FixedPointTypeHelper.SetUnsupportedCGOverflow(res);
            }
            return res;
        }

        private static NIType ToNITypeFromComplexFixedPoint(NativeDataType nativeDataType)
        {
            var fpi = NativeRuntimeExecutionLibrary.Instance.GetFixedPointInfo(nativeDataType);
            // Uses the same word-length arithmetic as ToNITypeFromFixedPoint, but no overflow flag
            // is applied to complex values.
            return PFTypes.Factory.MakeComplexFixedPoint(fpi.IsSigned, (short)(fpi.LeftBits + fpi.RightBits), (short)fpi.LeftBits);
        }

        private NIType ToNITypeFromCluster(NativeDataType nativeDataType)
        {
            NIType result;
            var builder = PFTypes.Factory.DefineCluster();
            var numElements = NativeRuntimeExecutionLibrary.Instance.GetNativeDataTypeNumberOfElements(nativeDataType);
            for (uint i = 0; i < numElements; ++i)
            {
                // Each element descriptor is disposed as soon as its NIType and name have been
                // read, so nothing obtained from it may be used after this block.
                using (var fieldType = NativeRuntimeExecutionLibrary.Instance.GetNativeDataTypeElementType(nativeDataType, i))
                {
                    var type = ToNIType(fieldType);
                    var name = NativeRuntimeExecutionLibrary.Instance.GetNativeDataTypeName(fieldType);
                    builder.DefineField(type, name);
                }
            }

            // The cluster is built once and split back into fields, so that duplicate field names
            // can be resolved before the final cluster type is produced.
            var fields = builder.CreateType().ExtractClusterFields();
            fields.ResolveNameConflicts();
            result = fields.ToClusterNIType();
            // Mirrors the typedef rule in ToNIType: a cluster structurally equal to the error type
            // becomes the canonical PFTypes.Error.
            if (result.EqualsWithoutModifiers(PFTypes.Error))
            {
                result = PFTypes.Error;
            }
            return result;
        }

        private NIType ToNITypeFromArray(NativeDataType nativeDataType)
        {
            var rank = NativeRuntimeExecutionLibrary.Instance.GetNativeDataTypeArrayRank(nativeDataType);
            NativeDataType nativeElementType;
            var dims = NativeRuntimeExecutionLibrary.Instance.GetArrayInfo(nativeDataType, out nativeElementType);
            NIType elementType;
            // The native element type comes from the out parameter and is disposed once it has
            // been converted.
            using (nativeElementType)
            {
                elementType = ToNIType(nativeElementType);
            }

            var dimSizes = new int[dims.Length];
            for (var i = 0; i < dims.Length; ++i)
            {
                dimSizes[i] = dims[i].DimSize;
            }

            // The kind of the first dimension decides the kind of the whole array. Variable arrays
            // keep only the rank; fixed arrays keep the size of each dimension.
            switch (dims[0].ArrayType)
            {
                case ArrayType.Variable: return elementType.MakeArray(rank);
                case ArrayType.Fixed: return elementType.MakeFixedSizeArray(dimSizes);
                case ArrayType.Bounded:
                    throw new NotImplementedException("We currently do not support bounded arrays.");
            }

            // Reached only for an ArrayType value outside the three handled cases.
            throw new InvalidStateException("Array type is somehow not Variable, Fixed, or Bounded.");
        }

        /// <summary>
        /// The enum codes eB, eW and eL are included so that ToNITypeFromEnum can obtain the
        /// unsigned integer type that underlies an enum.
        /// </summary>
        private static NIType ToNITypeFromNumeric(NativeTypeCode typeCode)
        {
            switch (typeCode)
            {
                case NativeTypeCode.iB: return PFTypes.Int8;
                case NativeTypeCode.iW: return PFTypes.Int16;
                case NativeTypeCode.iL: return PFTypes.Int32;
                case NativeTypeCode.iQ: return PFTypes.Int64;
                case NativeTypeCode.uB: return PFTypes.UInt8;
                case NativeTypeCode.eB: return PFTypes.UInt8;
                case NativeTypeCode.uW: return PFTypes.UInt16;
                case NativeTypeCode.eW: return PFTypes.UInt16;
                case NativeTypeCode.uL: return PFTypes.UInt32;
                case NativeTypeCode.eL: return PFTypes.UInt32;
                case NativeTypeCode.uQ: return PFTypes.UInt64;
                case NativeTypeCode.fS: return PFTypes.Single;
                case NativeTypeCode.fD: return PFTypes.Double;
                case NativeTypeCode.fX: return PFTypes.Extended;
                case NativeTypeCode.cS: return PFTypes.ComplexSingle;
                case NativeTypeCode.cD: return PFTypes.ComplexDouble;
                case NativeTypeCode.cX: return PFTypes.ComplexExtended;
            }

            throw new NotImplementedException("Unknown type");
        }

        private static NIType ToNITypeFromEnum(NativeDataType nativeDataType, NativeTypeCode typeCode)
        {
            var namedNumbers = NativeRuntimeExecutionLibrary.Instance.GetEnumInfo(nativeDataType);
            // The enum is defined over the unsigned integer type that matches the enum's type
            // code.
            var enumBuilder = ToNITypeFromNumeric(typeCode).DefineEnumeration();
            // Member values come from array positions, so names ["A", "B"] become A = 0 and B = 1;
            // the order of the names fixes their values.
            for (uint nameIndex = 0; nameIndex < namedNumbers.Length; ++nameIndex)
            {
                enumBuilder.DefineEnumerationMember(namedNumbers[nameIndex], nameIndex);
            }
            return enumBuilder.CreateType();
        }

        /// <summary>
        /// Overwrites NIType on each call. If the conversion throws, the previous value remains in
        /// place.
        /// </summary>
        public void Visit(NativeDataType nativeDataType)
        {
            NIType = ToNIType(nativeDataType);
        }

        /// <summary>
        /// Maps each runtime refnum flavor to the framework RefnumKind.
        /// GenClassTagFlattenRefnumKind and any unlisted flavor both map to GenericRefnum instead
        /// of failing.
        /// </summary>
        public static RefnumKind ToRefnumKind(RefnumFlavor refnumFlavor)
        {
            switch (refnumFlavor)
            {
                case RefnumFlavor.AutoRefnumKind: return RefnumKind.AutoRefnum;
                case RefnumFlavor.ByteStreamRefnumKind: return RefnumKind.ByteStreamRefnum;
                case RefnumFlavor.DaqmxRefnumKind: return RefnumKind.DaqMxRefnum;
                case RefnumFlavor.DataLogRefnumKind: return RefnumKind.DataLogRefnum;
                case RefnumFlavor.DataSocketRefnumKind: return RefnumKind.DataSocketRefnum;
                case RefnumFlavor.DeviceRefnumKind: return RefnumKind.DeviceRefnum;
                case RefnumFlavor.GenClassRefnumKind: return RefnumKind.GenClassRefnum;
                case RefnumFlavor.GenClassTagRefnumKind: return RefnumKind.GenClassTag;
                case RefnumFlavor.GenericRefnumKind: return RefnumKind.GenericRefnum;
                case RefnumFlavor.GenClassTagFlattenRefnumKind: return RefnumKind.GenericRefnum;
                case RefnumFlavor.IrdaNetConnRefnumKind: return RefnumKind.IrdaNetConnRefnum;
                case RefnumFlavor.IviRefnumKind: return RefnumKind.IviRefnum;
                case RefnumFlavor.LabVIEWObjectRefnumKind: return RefnumKind.LVObjRefnum;
                case RefnumFlavor.MenuRefnumKind: return RefnumKind.MenuRefnum;
                case RefnumFlavor.NotifierRefnumKind: return RefnumKind.NotifierRefnum;
                case RefnumFlavor.OccurRefnumKind: return RefnumKind.OccurRefnum;
                case RefnumFlavor.OldIviRefnumKind: return RefnumKind.OldIviRefnum;
                case RefnumFlavor.OldVisaRefnumKind: return RefnumKind.OldVisaRefnum;
                case RefnumFlavor.QueueRefnumKind: return RefnumKind.QueueRefnum;
                case RefnumFlavor.TcpNetConnRefnumKind: return RefnumKind.TcpNetConnRefnum;
                case RefnumFlavor.UdpNetConnRefnumKind: return RefnumKind.UdpNetConnRefnum;
                case RefnumFlavor.UnusedRefnumKind: return RefnumKind.Unused1Refnum;
                case RefnumFlavor.VisaRefnumKind: return RefnumKind.VisaRefnum;
                default: return RefnumKind.GenericRefnum;
            }
        }
    }
}
