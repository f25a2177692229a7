using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.NativeTarget.Runtime.Resources;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// Represents a valid variant that one can use with ActiveX in CLR.
    /// </summary>
    public struct NIActiveXVariant : IEquatable<NIActiveXVariant>, IDeepCopyData, IDataValueDisplayProvider
    {
        /// <summary>
        /// Gets the ActiveX variant type for this variant.
        /// </summary>
        /// <value>
		/// One of <see cref="VarEnum"/>.
		/// </value>
        public VarEnum ActiveXVariantType { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is an array based on its type.
        /// This may be returned as a boxed array even when it is false, so it should
        /// usually be checked before determining when the data is required.
        /// </summary>
        public bool HasArray => ActiveXVariantHelpers.HasArray(ActiveXVariantType);

        /// <summary>
        /// Gets a value indicating whether this instance is a reference type.  This should
        /// be checked prior to unboxing the data.
        /// </summary>
        public bool HasReference => ActiveXVariantHelpers.HasReference(ActiveXVariantType);
        
        /// <summary>
        ///  Returns an empty NiActiveXVariant.
        /// </summary>
        public static NIActiveXVariant EmptyNIActiveXVariant => new NIActiveXVariant(null, VarEnum.VT_EMPTY);
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NIActiveXVariant"/> struct.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="activeXVariantType">An ActiveX variant type (<see cref="VarEnum"/>).</param>
        public NIActiveXVariant(object data, VarEnum activeXVariantType)
        {
            // InnerType is derived from the variant type once here, so Equals and the display code
            // never recompute it; changing ActiveXVariantType alone is impossible because both are
            // get-only.
            Data = data;
            ActiveXVariantType = activeXVariantType;
            InnerType = ActiveXVariantHelpers.GetNITypeForActiveXVariantType(ActiveXVariantType);
        }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        public object Data { get; }

        /// <summary>
        /// Gets the inner type of this variant.
        /// </summary>
        /// <value>
        /// The inner type.
        /// </value>
        public NIType InnerType { get; }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
        /// </returns>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals(NIActiveXVariant other)
        {
            // Variants of different VarEnum kinds are never equal, even when their boxed data
            // would compare equal.
            if (!ActiveXVariantType.Equals(other.ActiveXVariantType))
            {
                return false;
            }

            // When the variant type maps to a real NI type, equality is decided by data-value
            // equivalence for that type rather than by CLR reference or Equals, so arrays and
            // clusters compare by content.
            if (!InnerType.IsUnset() && !InnerType.IsVoid())
            {
                return DataServices.AreDataValuesEquivalent(InnerType, Data, other.Data);
            }

            // Empty, null and void variants may carry null data, so they use reference comparison;
            // calling Data.Equals here would throw on null.
            if (HasEmptyNullOrVoidType())
            {
                return Data == other.Data;
            }

            // Any other kind is expected to have non-null Data; a null Data reaching this line
            // throws NullReferenceException.
            return Data.Equals(other.Data);
        }

        /// <summary>
        /// Deep copies this instance.
        /// </summary>
        /// <returns>
        /// A deep copy of this instance.
        /// </returns>
        public object DeepCopy()
        {
            // Only the data is copied; the inner type is rebuilt by the constructor from the same
            // variant type.
            return new NIActiveXVariant(Data.DeepCopy(), ActiveXVariantType);
        }

        /// <summary>
        /// Gets the display string.
        /// </summary>
        /// <param name="niType">Type of the NI.</param>
        /// <param name="maxLength">Length of the max.</param>
        /// <param name="condensed">if set to <c>true</c> [condensed].</param>
        /// <returns>
        /// The display string.
        /// </returns>
        public string GetDisplayString(NIType niType, int maxLength, out bool condensed)
        {
            StringBuilder stringBuilder = new StringBuilder();

            // The type line is written before the value so the value part can be condensed to
            // maxLength on its own.
            stringBuilder.AppendFormat(CultureInfo.CurrentCulture, "\n{0} : {1} ", LocalizedStrings.NIActiveXVariant_TypeLabel, ActiveXVariantHelpers.GetActiveXVariantTypeToDisplay(ActiveXVariantType));
            stringBuilder.AppendFormat(CultureInfo.CurrentCulture, "\n{0} : ", LocalizedStrings.NIActiveXVariant_ValueLabel);
            AppendDataDisplayValue(stringBuilder, maxLength, out condensed);

            return stringBuilder.ToString();
        }
        
        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Boxed NIActiveXVariant values compare through the typed Equals; any other object,
            // including null, is unequal.
            return obj is NIActiveXVariant && Equals((NIActiveXVariant)obj);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            // Null data hashes as 0, and an array by its length, since arrays compare by content.
            return HashCodeHelper.CombineHashCodes(ActiveXVariantType.GetHashCode(), Data == null ? 0 : Data is Array array ? array.Length : Data.GetHashCode());
        }
        
        /// <summary>
        /// Implements the == (equality) operator.
        /// </summary>
        /// <param name="left">The left side.</param>
        /// <param name="right">The right side.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator ==(NIActiveXVariant left, NIActiveXVariant right)
        {
            // This resolves to object.Equals, which boxes both operands and then calls the
            // overridden Equals.
            return Equals(left, right);
        }

        /// <summary>
        /// Implements the != (inequality) operator.
        /// </summary>
        /// <param name="left">The left side.</param>
        /// <param name="right">The right side.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator !=(NIActiveXVariant left, NIActiveXVariant right)
        {
            return !Equals(left, right);
        }
        
        /// <summary>
        /// Return variants as arrows to probe string.
        /// </summary>
        /// <returns>Probe display string</returns>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();

            // Unlike GetDisplayString, labels here are fixed English text and formatting uses the
            // current culture implicitly.
            stringBuilder.Append(string.Format("\nType : {0}", ActiveXVariantHelpers.GetActiveXVariantTypeToDisplay(ActiveXVariantType)));
            stringBuilder.Append(string.Format("\nValue : {0}", Data));

            return stringBuilder.ToString();
        }
        
        private void AppendDataDisplayValue(StringBuilder builder, int maxLength, out bool condensed)
        {
            string displayValueForNonDisplayableData = GetDisplayValueForNonDisplayableData();

            // Arrays, nested variants and void have no direct element display, so a localized
            // placeholder replaces the data; every other kind shows Data itself.
            if (string.IsNullOrEmpty(displayValueForNonDisplayableData))
            {
                condensed = DataDisplayHelper.AppendElementString(builder, Data, maxLength, InnerType);
            }
            else
            {
                condensed = DataDisplayHelper.AppendElementString(builder, displayValueForNonDisplayableData, maxLength, InnerType);
            }
        }

        private string GetDisplayValueForNonDisplayableData()
        {
            // The array check comes first, so an array of variants shows the array placeholder and
            // not the variant one.
            if (HasArray)
            {
                return LocalizedStrings.NIActiveXVariant_DisplayValueForArray;
            }

            switch (ActiveXVariantType)
            {
                case VarEnum.VT_VARIANT:
                    return LocalizedStrings.NIActiveXVariant_DisplayValueForVariant;
                case VarEnum.VT_VOID:
                    return LocalizedStrings.NIActiveXVariant_DisplayValueForVoid;
                default:
                    return string.Empty;
            }
        }

        private bool HasEmptyNullOrVoidType()
        {
            if (ActiveXVariantType == VarEnum.VT_EMPTY ||
                    ActiveXVariantType == VarEnum.VT_NULL ||
                    ActiveXVariantType == VarEnum.VT_VOID)
            {
                return true;
            }

            return false;
        }
    }
}
