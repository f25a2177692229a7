using System;
using NationalInstruments.DataTypes;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Externally handled (ActiveX) data types.
    /// </summary>
    public static class NativeTargetTypes
    {
        /// <summary>
        /// These names identify the value classes; the Is* checks compare against the created
        /// NIType, not against the names.
        /// </summary>
        private const string ActiveXVariantTypeName = "NI.NativeTarget.ActiveX.Variant";
        private const string ActiveXIDispatchTypeName = "NI.NativeTarget.ActiveX.IDispatch";
        private const string ActiveXIUnknownTypeName = "NI.NativeTarget.ActiveX.IUnknown";
        
        public const string ActiveXVariantTypeKeywordProvider = "NI.NativeTarget.ActiveX.Variant.Keyword";
        
        /// <summary>
        /// The ActiveX Variant type.
        /// </summary>
        public static NIType ActiveXVariant
        {
            get { return _activeXVariant.Value; }
        }
        
        /// <summary>
        /// ActiveX IDispatch reference type.
        /// </summary>
        public static NIType ActiveXIDispatch
        {
            get { return _activeXIDispatch.Value; }
        }
        
        /// <summary>
        /// ActiveX IUnknown reference type.
        /// </summary>
        public static NIType ActiveXIUnknown
        {
            get { return _activeXIUnknown.Value; }
        }
        
        /// <summary>
        /// Determines whether the type is an ActiveX, or third-party, type.
        /// </summary>
        /// <param name="type"> 
        /// The type in question.
        /// </param>
        /// <returns>
        /// True if this is an external type; otherwise, false.
        /// </returns>
        public static bool IsExternalDataType(this NIType type)
        {
            // Matches only the three types defined here; any other type, including an unset one,
            // yields false.
            return (IsActiveXVariant(type) || IsActiveXIDispatch(type) || IsActiveXIUnknown(type));
        }
        
        /// <summary>
        /// Return <c>true</c> if the type is the ActiveX Variant type.
        /// </summary>
        /// <param name="type">The type to check.</param>
        public static bool IsActiveXVariant(this NIType type)
        {
            // An unset type returns false before ActiveXVariant is read, so checking it never
            // forces the Variant type to be defined.
            return ((!NITypeExtensions.IsUnset(type)) && type.Equals(ActiveXVariant));
        }
        
        /// <summary>
        /// Return <c>true</c> if the type is the ActiveX IDispatch type.
        /// </summary>
        /// <param name="type">The type to check.</param>
        public static bool IsActiveXIDispatch(this NIType type)
        {
            return ((!NITypeExtensions.IsUnset(type)) && type.Equals(ActiveXIDispatch));
        }
        
        /// <summary>
        /// Return <c>true</c> if the type is the ActiveX IUnknown type.
        /// </summary>
        /// <param name="type">The type to check.</param>
        public static bool IsActiveXIUnknown(this NIType type)
        {
            return ((!NITypeExtensions.IsUnset(type)) && type.Equals(ActiveXIUnknown));
        }
        
        private static NIType CreateExternalDataType(ExternalDataTypeKind externalDataTypeKind)
        {
            NIClassBuilder builder = null;
            switch (externalDataTypeKind)
            {
                case ExternalDataTypeKind.ActiveXVariant:
                    builder = PFTypes.Factory.DefineValueClass(ActiveXVariantTypeName);
                    // Only the Variant type carries a keyword provider, and the attribute must be
                    // added to the builder before CreateType is called.
                    PFTypes.AddTypeKeywordProviderAttribute(builder, ActiveXVariantTypeKeywordProvider);
                    break;
                case ExternalDataTypeKind.ActiveXIDispatch:
                    builder = PFTypes.Factory.DefineValueClass(ActiveXIDispatchTypeName);
                    break;
                case ExternalDataTypeKind.ActiveXIUnknown:
                    builder = PFTypes.Factory.DefineValueClass(ActiveXIUnknownTypeName);
                    break;
                // The unknown kind has no type name to define, so it throws instead of building a
                // type.
                case ExternalDataTypeKind.UnknownExternalDataType:
                    throw new NotSupportedException("Cannot create type for an unknown external data type kind.");
            }
            
            return builder.CreateType();
        }
        
        /// <summary>
        /// Each type is defined once, on the first read of its property, and the same NIType is
        /// returned afterwards. Lazy&lt;T&gt; in its default mode is thread-safe, so concurrent
        /// first reads still define the class only once.
        /// </summary>
        private static Lazy<NIType> _activeXVariant = new Lazy<NIType>(() => CreateExternalDataType(ExternalDataTypeKind.ActiveXVariant));
        
        private static Lazy<NIType> _activeXIDispatch = new Lazy<NIType>(() => CreateExternalDataType(ExternalDataTypeKind.ActiveXIDispatch));
        
        private static Lazy<NIType> _activeXIUnknown = new Lazy<NIType>(() => CreateExternalDataType(ExternalDataTypeKind.ActiveXIUnknown));
    }
}
