using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using NationalInstruments.NativeTarget.Runtime;

namespace NationalInstruments.Restricted.NativeTarget
{
    /// <summary>
    /// One shared instance is created per container, so every consumer sees the same helper lists.
    /// </summary>
    [Export(typeof(IJsonTypeSerialization))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public sealed class NativeJsonTypeSerialization : JsonTypeSerialization, IDisposable
    {
        /// <summary>
        /// Helpers that enable Refnum support.
        /// The framework imports these based on their export contract
        /// </summary>
        [ImportMany]
        public IEnumerable<Lazy<IRefnumNativeExecutionJSONSerializerHelper>> ImportedRefnumHelpersForNITypeToNativeDataType
        {
            get;
            set;
        }

        /// <summary>
        /// Helpers that enable Refnum support.
        /// The framework imports these based on their export contract
        /// </summary>
        [ImportMany]
        public IEnumerable<Lazy<IRefnumNativeDataTypeToNITypeExecutionHelper>> ImportedRefnumHelpersForNativeDataTypeToNIType
        {
            get;
            set;
        }

        /// <summary>
        /// The base serializer uses this property for the type-to-native direction.
        /// </summary>
        protected override IEnumerable<Lazy<IRefnumNativeExecutionJSONSerializerHelper>> RefnumHelpers
        {
            get
            {
                return ImportedRefnumHelpersForNITypeToNativeDataType;
            }
        }

        /// <summary>
        /// Swaps both helper lists for empty ones instead of disposing the helpers; after this,
        /// refnum conversions find no helper and throw.
        /// </summary>
        public void Dispose()
        {
            ImportedRefnumHelpersForNativeDataTypeToNIType = Enumerable.Empty<Lazy<IRefnumNativeDataTypeToNITypeExecutionHelper>>();
            ImportedRefnumHelpersForNITypeToNativeDataType = Enumerable.Empty<Lazy<IRefnumNativeExecutionJSONSerializerHelper>>();
        }
    }
}
