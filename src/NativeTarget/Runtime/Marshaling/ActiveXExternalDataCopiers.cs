/*
 * Builds the read and write delegates, and the CLR type, that the marshaler uses for external
 * native data, and supports only the ActiveX variant kind. A reader asks the interop library for
 * the variant information behind a native buffer and turns it into an NIActiveXVariant through
 * ActiveXVariantInformation, which frees the native variant block afterwards. A writer turns an
 * NIActiveXVariant into a native VARIANT in a temporary CoTaskMem block, hands the type and
 * pointer to the interop library, and frees the block once that call returns.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    internal static class ActiveXExternalDataCopiers
    {
        /// <summary>CreateReaderForExternalData</summary>
        /// <param name="marshaler">marshaler</param>
        /// <param name="nativeType">nativeType</param>
        internal static BufferToDataCopier CreateReaderForExternalData(NativeMarshal marshaler, NativeDataType nativeType)
        {
            // The kind is checked once, when the copier is built, so the per-call delegate never
            // checks it again; any kind other than ActiveXVariant fails here rather than at copy
            // time.
            ExternalDataTypeKind externalDataTypeKind = NativeDataTypeHelper.ExternalDataTypeKind(nativeType);
            switch (externalDataTypeKind)
            {
                case ExternalDataTypeKind.ActiveXVariant:
                    return CreateActiveXVariantReader(marshaler);
                default:
                    throw new NativeMarshalException(string.Format(CultureInfo.InvariantCulture, "Cannot marshal-read external type of kind <{0}>.", externalDataTypeKind));
            }
        }

        /// <summary>CreateWriterForExternalData</summary>
        /// <param name="marshaler">marshaler</param>
        /// <param name="nativeType">nativeType</param>
        internal static DataToBufferCopier CreateWriterForExternalData(NativeMarshal marshaler, NativeDataType nativeType)
        {
            ExternalDataTypeKind externalDataTypeKind = NativeDataTypeHelper.ExternalDataTypeKind(nativeType);
            switch (externalDataTypeKind)
            {
                case ExternalDataTypeKind.ActiveXVariant:
                    return CreateActiveXVariantWriter(marshaler);
                default:
                    throw new NativeMarshalException(string.Format(CultureInfo.InvariantCulture, "Cannot marshal-write external type of kind <{0}>.", externalDataTypeKind));
            }
        }
        
        /// <summary>GetClrTypeForExternalData</summary>
        /// <param name="type">External type.</param>
        internal static Type GetClrTypeForExternalData(NativeDataType type)
        {
            // This must stay in step with the two factories above: NIActiveXVariant is the value
            // the reader returns and the writer accepts.
            ExternalDataTypeKind externalDataTypeKind = NativeDataTypeHelper.ExternalDataTypeKind(type);
            switch (externalDataTypeKind)
            {
                case ExternalDataTypeKind.ActiveXVariant:
                    return typeof(NIActiveXVariant);
                default:
                    throw new NativeMarshalException(string.Format(CultureInfo.InvariantCulture, "Cannot get CLR type for external type of kind <{0}>.", externalDataTypeKind));
            }
        }

        /// <summary>Create a reader from native ActiveX variant.</summary>
        public unsafe static BufferToDataCopier CreateActiveXVariantReader(NativeMarshal marshaler)
        {
            // The current value passed as data is ignored, so every read builds a fresh
            // NIActiveXVariant instead of reusing one.
            return (buffer, data) => CreateNIActiveXVariant(marshaler.InteropLibrary.GetActiveXVariantInformation(new IntPtr(buffer)));
        }

        /// <summary>Create a writer to native ActiveX variant.</summary>
        public unsafe static DataToBufferCopier CreateActiveXVariantWriter(NativeMarshal marshaler)
        {
            return (buffer, data) =>
            {
                // A null value is written as an empty variant, which is VT_EMPTY with null data;
                // any other value that is not an NIActiveXVariant fails the cast.
                var niActiveXVariant = ((NIActiveXVariant?)data) ?? NIActiveXVariant.EmptyNIActiveXVariant;
                // The block is sized for one native variant and lives only until the
                // SetActiveXVariantInformation call returns.
                var variantDataPointer = Marshal.AllocCoTaskMem(_sizeOfNativeVariant);
                try
                {
                    Marshal.GetNativeVariantForObject(niActiveXVariant.Data, variantDataPointer);

                    var activeXVariantInformationStruct = new ActiveXVariantInformationStruct()
                    {
                        ActiveXVariantType = niActiveXVariant.ActiveXVariantType,
                        VariantDataPointer = variantDataPointer
                    };

                    marshaler.InteropLibrary.SetActiveXVariantInformation(new IntPtr(buffer), activeXVariantInformationStruct);
                }
                finally
                {
                    // Freed also when GetNativeVariantForObject or SetActiveXVariantInformation
                    // throws.
                    Marshal.FreeCoTaskMem(variantDataPointer);
                }
            };
        }

        private static NIActiveXVariant CreateNIActiveXVariant(ActiveXVariantInformationStruct activeXVariantInformationStruct)
        {
            // Disposing frees the native variant block, so VariantData must be read inside the
            // using block, before that happens.
            using (var activeXVariantInformation = new ActiveXVariantInformation(activeXVariantInformationStruct))
            {
                return new NIActiveXVariant(activeXVariantInformation.VariantData, activeXVariantInformation.ActiveXVariantType);
            }
        }
        
        private static readonly int _sizeOfNativeVariant = Marshal.SizeOf(typeof(NativeVariantStructure));
    }
}
