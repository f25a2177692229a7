// Stand-in for the outside framework's call-library parameter types and parameter passing rules.
using System;

namespace NationalInstruments.DataTypes
{
    /// <summary>How a parameter is passed.</summary>
    public enum NIParameterPassingRule
    {
        /// <summary>Passed by value.</summary>
        ByValue,

        /// <summary>Passed by reference where the compiler chooses to.</summary>
        ByReference,

        /// <summary>Always passed by reference.</summary>
        ForceByReference,

        /// <summary>Passed inline.</summary>
        Inline,
    }

    /// <summary>The special types of call-library parameters.</summary>
    public static class NativeMethodParameterType
    {
        private const string ArrayDataPointerFlavor = "ArrayDataPointer";

        /// <summary>Adapt to type, passing pointers to handles.</summary>
        public static NIType AdaptToTypePointerToHandle { get; } = Flavor("AdaptToTypePointerToHandle");

        /// <summary>Adapt to type, passing handles by value.</summary>
        public static NIType AdaptToTypeHandleByValue { get; } = Flavor("AdaptToTypeHandleByValue");

        /// <summary>A C string pointer.</summary>
        public static NIType CString { get; } = Flavor("CString");

        /// <summary>A Pascal string pointer.</summary>
        public static NIType PascalString { get; } = Flavor("PascalString");

        /// <summary>A string handle.</summary>
        public static NIType StringHandle { get; } = Flavor("StringHandle");

        /// <summary>A pointer to the call's instance data.</summary>
        public static NIType InstanceDataPointer { get; } = Flavor("InstanceDataPointer");

        /// <summary>A pointer to the data of an array of the given array type (for the host).</summary>
        public static NIType MakeArrayDataPointer(NIType arrayType)
        {
            if (arrayType == null || !arrayType.IsArray())
            {
                throw new ArgumentException("An array type is needed.", nameof(arrayType));
            }
            return new NIType(NITypeKind.CallLibraryParameter, inner: arrayType, text: ArrayDataPointerFlavor);
        }

        /// <summary>Puts a call-library attribute layer over the type (for the host); <see cref="NIType.GetAttributedType"/> removes it.</summary>
        public static NIType MakeCallLibraryAttributedLayer(NIType type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            return new NIType(NITypeKind.CallLibraryAttributed, inner: type);
        }

        /// <summary>True when the type is a call-library attribute layer over another type.</summary>
        public static bool IsCallLibraryAttributedLayerCreated(NIType type) =>
            type != null && type.Kind == NITypeKind.CallLibraryAttributed;

        /// <summary>True for a pointer to array data.</summary>
        public static bool IsArrayDataPointer(NIType type) =>
            type != null && type.Kind == NITypeKind.CallLibraryParameter && type.Text == ArrayDataPointerFlavor;

        /// <summary>The array type whose data an array data pointer points to.</summary>
        public static NIType GetArrayTypeFromArrayDataPointer(NIType type)
        {
            if (!IsArrayDataPointer(type))
            {
                throw new ArgumentException("An array data pointer type is needed.", nameof(type));
            }
            return type.Inner;
        }

        private static NIType Flavor(string name) => new NIType(NITypeKind.CallLibraryParameter, text: name);
    }
}
