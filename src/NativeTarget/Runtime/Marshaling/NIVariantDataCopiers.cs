using System;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// Readers and writers for native variants, including their attribute name/value pairs, which
    /// are themselves read and written as variants.
    /// </summary>
    internal static class NIVariantDataCopiers
    {
        /// <summary>
        /// The inner type handle is disposed on return, so the reader is resolved while it is still
        /// alive; a void inner type gets a reader that returns null.
        /// </summary>
        private static unsafe BufferToDataCopier GetVariantDataReaderAndDataPtr(NativeMarshal marshaler, void* buffer, out IntPtr dataPointer, out NIType innerNIType)
        {
            using (var innerType = marshaler.InteropLibrary.GetInnerTypeAndDataPtrOfVariant((IntPtr) buffer, out dataPointer))
            {
                innerNIType = marshaler.GetNIType(innerType);
                if (innerType.NativeTypeCode == NativeTypeCode.voidCode)
                {
                    // Void doesn't have any data
                    return (nativeBuffer, data) => null;
                }

                return marshaler.GetReader(innerType);
            }
        }

        // Read a Variants into an NIVariant. This reader will get the inner code
        // of the variant and call the appropriate copier for the inner type
        public static unsafe BufferToDataCopier CreateVariantReader(NativeMarshal marshaler, NativeDataType nativeType)
        {
            // Create a reader for the inner data
            return (buffer, data) =>
            {
                // Get the reader and the data pointer for the innertype of the variant
                IntPtr innerDataPtr;
                NIType innerNIType;
                
                // The data pointer points inside the variant buffer, so it is only valid while
                // that buffer is.
                BufferToDataCopier copier = NIVariantDataCopiers.GetVariantDataReaderAndDataPtr(marshaler, buffer, out innerDataPtr, out innerNIType);

                NIVariant variant;
                // A void inner type yields the default variant instead of wrapping the null the
                // void reader returns.
                if (innerNIType.IsVoid())
                {
                    variant = (NIVariant)DataValueSerializer.GetDefaultDataValueForType(PFTypes.Variant);
                }
                else
                {
                    // call the copier for the inner type in order to create the NIVariant
                    variant = new NIVariant(copier(innerDataPtr.ToPointer(), null), innerNIType);
                }

                // Read the attributes of the variant as well.
                // The interop library returns the names, the value pointers and the count of the attributes.
                // The values can have varying types, so each one is read as a variant of its own.
                int numberOfPairs;
                string[] names;
                IntPtr[] valuePtrs;
                marshaler.InteropLibrary.GetNamesAndValuePtrsOfVariantAttributes((IntPtr)buffer, out names, out valuePtrs, out numberOfPairs);
                // We have the count of the pairs. We can call the reader for each one of them.
                for (int i = 0; i < numberOfPairs; i++)
                {
                    // Each attribute value is itself a variant, so the reader for this same
                    // variant type is reused recursively on every value pointer.
                    var innerValue = marshaler.GetReader(nativeType)((void*)valuePtrs[i], null);
                    variant.AddAttribute(names[i], (NIVariant)innerValue);
                }

                // The attribute copies are only freed after every value has been read; freeing
                // them earlier would leave the readers with dangling pointers.
                if(numberOfPairs > 0)
                {
                    marshaler.InteropLibrary.DeallocateCopiedAttributes(valuePtrs, numberOfPairs);
                }

                return variant;
            };
        }

        /// <summary>
        /// Copies data from the NIVariant into a LabVIEW variant.
        /// </summary>
        /// <param name="marshaler">Native marshaler to read native types.</param>
        /// <param name="nativeType">Reference the native type of the target buffer.</param>
        /// <param name="serializer">Serializer used to serialize the inner type of the Variant.</param>
        /// <param name="context">Lvexports accessor required for serialization.</param>
        /// <returns>The marshaller used to copy NIVariant into LabVIEW variant.</returns>
        public static unsafe DataToBufferCopier CreateVariantWriter(NativeMarshal marshaler, NativeDataType nativeType, IJsonTypeSerialization serializer, NativeLVContext context)
        {
            // The inner type and default data must be set on the buffer first, because the inner
            // data pointer fetched below only exists after that inflation.
            return (buffer, data) =>
            {
                var variant = (NIVariant) data;
                // A null variant is written as a void-typed variant.
                var innerType = variant == null ? PFTypes.Void : variant.InnerType;

                // Set the NIVariant inner type (deflate the VI TD into an internal NIType)
                // and inflate LV VI TD with default value
                marshaler.InteropLibrary.SetVariantInnerTypeAndInflateDefaultData((IntPtr) buffer, context,
                    innerType, serializer, NativeDataType.RuntimeTypeInfo);
                // If NIVariant doesn't contain any data, we're done
                if (variant == null || variant.IsEmptyVariant())
                {
                    // Empty variants stop after the type is set, so no inner data or attributes
                    // are written.
                    return;
                }
                IntPtr innerDataPtr;

                using (var nativeInnerType = marshaler.InteropLibrary.GetInnerTypeAndDataPtrOfVariant((IntPtr) buffer,
                    out innerDataPtr))
                {
                    // Call the marshaler for this inner type if its not void
                    if (!variant.InnerType.IsVoid())
                    {
                        // The inner data writer is chosen from the native type read back from the
                        // buffer, not from the managed type, so it matches the inflated layout.
                        marshaler.GetWriter(nativeInnerType)((void*) innerDataPtr, variant.Data);
                    }
                }

                // Handle attributes in a similar fashion as descibed in the VariantReader earlier.
                int numberOfPairs = variant.NumberOfAttributePairs;
                var valuePtrs = new IntPtr[numberOfPairs];
                var names = variant.GetAttributeNames();
                // We have both the count of the pairs and names. Simply do a copy and read the values.
                for (int i = 0; i < numberOfPairs; i++)
                {
                    // Get the type's name and type from the name value pairs of the NIVariant attributes
                    // and call the writer for each one of them
                    valuePtrs[i] = marshaler.InteropLibrary.CreateVariant();
                    // Each attribute gets a freshly created native variant and is written with
                    // this same variant writer, recursing through nested attributes.
                    marshaler.GetWriter(nativeType)((void*) valuePtrs[i], variant.GetAttribute(names[i]));
                }

                // Now create the name value pairs. Pass the count, names and value pointers.
                if (numberOfPairs > 0)
                {
                    // Attributes are attached in one call after all values are written; with zero
                    // pairs the call is skipped.
                    marshaler.InteropLibrary.AddAttributeToVariant((IntPtr) buffer, names, valuePtrs, numberOfPairs);
                }
            };
        }
    }
}
