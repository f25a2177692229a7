using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using NationalInstruments.Core;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// Helper class that maps <see cref="System.Runtime.InteropServices.VarEnum"/> data types to the corresponding <see cref="NationalInstruments.DataTypes.NIType"/>
    /// </summary>
    public static class ActiveXVariantHelpers
    {
        /// <summary>
        /// Each VarEnum key maps to exactly one NIType, but several keys share a value. VT_EMPTY,
        /// VT_VOID and VT_NULL map to Void; VT_I4, VT_INT and VT_ERROR map to Int32; VT_UI4 and
        /// VT_UINT map to UInt32. Only the listed element types have array entries, and no VT_BYREF
        /// combination appears.
        /// </summary>
        private static readonly Dictionary<VarEnum, DataTypes.NIType> _activeXVariantToNITypeMapping = new Dictionary<VarEnum, DataTypes.NIType>()
        {
            { VarEnum.VT_EMPTY, DataTypes.PFTypes.Void },
            { VarEnum.VT_VOID, DataTypes.PFTypes.Void },
            { VarEnum.VT_NULL, DataTypes.PFTypes.Void },
            { VarEnum.VT_BSTR, DataTypes.PFTypes.String },
            { VarEnum.VT_I1, DataTypes.PFTypes.Int8 },
            { VarEnum.VT_I2, DataTypes.PFTypes.Int16},
            { VarEnum.VT_I4, DataTypes.PFTypes.Int32},
            { VarEnum.VT_I8, DataTypes.PFTypes.Int64},
            { VarEnum.VT_INT, DataTypes.PFTypes.Int32},
            { VarEnum.VT_UI1, DataTypes.PFTypes.UInt8},
            { VarEnum.VT_UI2, DataTypes.PFTypes.UInt16},
            { VarEnum.VT_UI4, DataTypes.PFTypes.UInt32},
            { VarEnum.VT_UI8, DataTypes.PFTypes.UInt64 },
            { VarEnum.VT_UINT, DataTypes.PFTypes.UInt32 },
            { VarEnum.VT_R4, DataTypes.PFTypes.Single },
            { VarEnum.VT_R8, DataTypes.PFTypes.Double },
            { VarEnum.VT_BOOL, DataTypes.PFTypes.Boolean },
            { VarEnum.VT_ERROR, DataTypes.PFTypes.Int32 },
            { VarEnum.VT_DISPATCH, NativeTargetTypes.ActiveXIDispatch },

            // ARRAY_VT filters
            { VarEnum.VT_BSTR | VarEnum.VT_ARRAY, DataTypes.PFTypes.StringArray1D },
            { VarEnum.VT_I1 | VarEnum.VT_ARRAY, DataTypes.PFTypes.Int8Array1D },
            { VarEnum.VT_I2 | VarEnum.VT_ARRAY, DataTypes.PFTypes.Int16Array1D },
            { VarEnum.VT_I4 | VarEnum.VT_ARRAY, DataTypes.PFTypes.Int32Array1D },
            { VarEnum.VT_I8 | VarEnum.VT_ARRAY, DataTypes.PFTypes.Int64Array1D },
            { VarEnum.VT_UI1 | VarEnum.VT_ARRAY, DataTypes.PFTypes.UInt8Array1D },
            { VarEnum.VT_UI2 | VarEnum.VT_ARRAY, DataTypes.PFTypes.UInt16Array1D },
            { VarEnum.VT_UI4 | VarEnum.VT_ARRAY, DataTypes.PFTypes.UInt32Array1D },
            { VarEnum.VT_UI8 | VarEnum.VT_ARRAY, DataTypes.PFTypes.UInt64Array1D },
            { VarEnum.VT_R4 | VarEnum.VT_ARRAY, DataTypes.PFTypes.SingleArray1D },
            { VarEnum.VT_R8 | VarEnum.VT_ARRAY, DataTypes.PFTypes.DoubleArray1D },
            { VarEnum.VT_BOOL | VarEnum.VT_ARRAY, DataTypes.PFTypes.BooleanArray1D },
        };

        /// <summary>
        /// Returns the corresponding <see cref="System.Runtime.InteropServices.VarEnum"/> for the given <see cref="NationalInstruments.DataTypes.NIType"/>
        /// </summary>
        /// <param name="type">The NIType</param>
        /// <returns>The corresponding <see cref="System.Runtime.InteropServices.VarEnum"/></returns>
        public static VarEnum GetActiveXVariantTypeForNIType(this DataTypes.NIType type)
        {
            // This is a linear search over the values. When values are shared, the key returned is
            // whichever matching entry enumerates first. An NIType absent from the table makes
            // First throw InvalidOperationException.
            return _activeXVariantToNITypeMapping.First(x => x.Value == type).Key;
        }

        /// <summary>
        /// Returns the corresponding <see cref="NationalInstruments.DataTypes.NIType"/> for the given <see cref="System.Runtime.InteropServices.VarEnum"/>
        /// </summary>
        /// <param name="variantType">The VarEnum</param>
        /// <returns>The corresponding <see cref="NationalInstruments.DataTypes.NIType"/></returns>
        public static DataTypes.NIType GetNITypeForActiveXVariantType(this VarEnum variantType)
        {
            // Unlisted combinations, including any with VT_BYREF, return NIType.Unset instead of
            // throwing.
            if(_activeXVariantToNITypeMapping.TryGetValue(variantType, out DataTypes.NIType type))
            {
                return type;
            }
            return DataTypes.NIType.Unset;
        }

        /// <summary>
        /// Set this to the given variant type and get a textual representation back.
        /// </summary>
        /// <param name="variantType">The variant type that will be set.</param>
        public static string GetActiveXVariantTypeToDisplay(this VarEnum variantType)
        {
            var returnString = new StringBuilder();

            // Each flag is stripped once printed, so what remains prints as a single enum name.
            // VT_ARRAY always comes before VT_BYREF. VT_ARRAY | VT_I4 gives "VT_ARRAY|VT_I4",
            // which ParseActiveXVariantType reads back.
            if (variantType.HasArray())
            {
                returnString.Append(VarEnum.VT_ARRAY);
                returnString.Append("|");
                variantType &= ~VarEnum.VT_ARRAY;
            }

            if (variantType.HasReference())
            {
                returnString.Append(VarEnum.VT_BYREF);
                returnString.Append("|");
                variantType &= ~VarEnum.VT_BYREF;
            }

            returnString.Append(variantType);

            return returnString.ToString();
        }

        /// <summary>
        /// Returns whether or not this type contains an array.
        /// </summary>
        /// <param name="variantType">The variant type the check for arrays in.</param>
        public static bool HasArray(this VarEnum variantType)
        {
            return variantType.IsTypeOf(VarEnum.VT_ARRAY);
        }

        /// <summary>
        /// Returns whether or not this type contains a reference.
        /// </summary>
        /// <param name="variantType">The variant type the check for references in.</param>
        public static bool HasReference(this VarEnum variantType)
        {
            return variantType.IsTypeOf(VarEnum.VT_BYREF);
        }

        /// <summary>
        /// Parses serializedVarEnum into a VarEnum.
        /// </summary>
        /// <param name="serializedVarEnum">The serialized VarEnum.<see cref="System.Runtime.InteropServices.VarEnum"/></param>
        /// <returns>The produced VarEnum.</returns>
        public static VarEnum ParseActiveXVariantType(string serializedVarEnum)
        {
            VarEnum fullType = VarEnum.VT_EMPTY;
            VarEnum variantType;
            // A single name or number parses directly. The '|'-joined form does not parse here, so
            // it goes to the split below.
            if (Enum.TryParse(serializedVarEnum, out variantType))
            {
                fullType = variantType;
            }
            else
            {
                var pieces = serializedVarEnum.Split('|');
                // Pieces that fail to parse are skipped, so a string with no valid piece yields
                // VT_EMPTY.
                foreach (var piece in pieces)
                {
                    if (Enum.TryParse(piece, out variantType))
                    {
                        fullType |= variantType;
                    }
                }
            }
            return fullType;
        }

        /// <summary>
        /// Returns whether or not this type contains the flag.
        /// </summary>
        /// <param name="variantType">The variant type the we are checking for flags in.</param>
        private static bool IsTypeOf(this VarEnum variantType, VarEnum flag)
        {
            // Every bit of flag must be set; a partial overlap does not count.
            return (variantType & flag) == flag;
        }
    }
}
