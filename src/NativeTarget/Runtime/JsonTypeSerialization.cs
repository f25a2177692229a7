using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.Restricted.NativeTarget.Runtime;

namespace NationalInstruments.NativeTarget.Runtime
{
	/// <summary>
	/// This type serializes a VI type into a Json string in a way intended to be easily deserializable by the Runtime Engine on start up.
	/// Some hierarchial behaviers will first look up dependent strings and cache them in the context object in a layers manner. As types
	/// depend on sub-types (for example struct fields contain types) this means the caller will need to ask for the serialization of the
	/// entire top type in order to get all the appropriate data serialized.
	/// </summary>
	public class JsonTypeSerialization : IJsonTypeSerialization
	{
		/// <summary>
		/// A shared instance with no refnum helpers. Its caches live as long as the application
		/// domain.
		/// </summary>
		public static readonly IJsonTypeSerialization Default = new JsonTypeSerialization();

		private readonly JsonSerializedTypeCache _basicTypeCache = new JsonSerializedTypeCache();

		/// <summary>
		/// Holds unquoted serializations keyed by the parameter type with any typedef removed.
		/// Quotes are added on each call, so one entry serves both needQuoting values.
		/// </summary>
		private readonly Dictionary<NIType, string> _basicTypeFromIParameterInfo = new Dictionary<NIType, string>();
		
		/// <summary>
		/// Empty here. Derived serializers override this to pass refnum serializers on to the type
		/// walker.
		/// </summary>
		protected virtual IEnumerable<Lazy<IRefnumNativeExecutionJSONSerializerHelper>> RefnumHelpers { get { return Enumerable.Empty<Lazy<IRefnumNativeExecutionJSONSerializerHelper>>(); } }

		public string BasicTypeFromIParameterInfo(NIType parameter, IJsonSourceBasedTypeInfo typeInfo)
		{
			return BasicTypeFromIParameterInfo(parameter, true, typeInfo);
		}
		
		public string BasicTypeFromIParameterInfo(NIType parameter, bool needQuoting, IJsonSourceBasedTypeInfo typeInfo) 
		{
			// Handle typedef'd inputs.  If it's not a typedef, does nothing.  All we want from this is the underlying type.
			parameter = parameter.GetUnderlyingTypeIfTypeDefinition();

			// The lock guards the dictionary. Recursive calls for array and pointer element types
			// re-enter it on the same thread, which Monitor allows.
			lock (_basicTypeFromIParameterInfo)
			{
				string ret;
				if (_basicTypeFromIParameterInfo.TryGetValue(parameter, out ret))
				{
					return needQuoting ? JsonSerializationHelper.Quote(ret) : ret;
				}

				NIType dataType = parameter.IsParameter() ? parameter.GetDataType() : parameter;
				if (NativeMethodParameterType.IsCallLibraryAttributedLayerCreated(dataType))
				{
					dataType = dataType.GetAttributedType();
				}
            
				// Only the branches that set serializedType are cached here. Branches that return early
				// rely on the walker's _basicTypeCache instead.
				string serializedType;
				if (dataType.Equals(NativeMethodParameterType.AdaptToTypePointerToHandle))
				{
					serializedType = @"*";
				}
				else if (dataType.Equals(NativeMethodParameterType.AdaptToTypeHandleByValue))
				{
					// We want the return type to be 'Void' and not 'Ref Void', because a C or C# programmer 
					// would tend to think that the caller would get back 'void*' or 'object' otherwise.  Not the actual
					// handle.
					return
						BasicTypeFromNIType(PFTypes.Void,
							needQuoting,
							typeInfo);
				}
				else if (NativeMethodParameterType.IsArrayDataPointer(dataType))
				{
					//arrays are passed as array pointers, so the inside of the array is serialized before making it a pointer
					dataType = NativeMethodParameterType.GetArrayTypeFromArrayDataPointer(dataType);
					// The element type is serialized unquoted and then prefixed: an element
					// serialized as X becomes @X, and a pointer to X becomes &X.
					serializedType = $"@{BasicTypeFromIParameterInfo(dataType, false, typeInfo)}";
				}
				else if (dataType.IsPointer())
				{
					serializedType = $"&{BasicTypeFromIParameterInfo(dataType.GetDereferenceType(), false, typeInfo)}";
				}
				else if (dataType.Equals(NativeMethodParameterType.CString))
				{
					serializedType = @"Sc";
				}
				else if (dataType.Equals(NativeMethodParameterType.PascalString))
				{
					serializedType = @"Sp";
				}
				else if (dataType.Equals(NativeMethodParameterType.StringHandle))
				{
					return
						BasicTypeFromNIType(PFTypes.String,
							needQuoting,
							typeInfo);
				}
				else if (dataType.Equals(NativeMethodParameterType.InstanceDataPointer))
				{
					return
						BasicTypeFromNIType(PFTypes.Void.MakePointer(),
							needQuoting,
							typeInfo);
				}
				else
				{
					return BasicTypeFromNIType(dataType, needQuoting, typeInfo);
				}

				_basicTypeFromIParameterInfo.Add(parameter, serializedType);
				return needQuoting ? JsonSerializationHelper.Quote(serializedType) : serializedType;
			}
		}
		public string BasicTypeFromNIType(NIType type, IJsonSourceBasedTypeInfo typeInfo) 
		{
			return BasicTypeFromNIType(type, true, typeInfo);
		}

		public string BasicTypeFromNIType(NIType type, bool needQuoting, IJsonSourceBasedTypeInfo typeInfo) 
		{
			return JsonTypeSerializationTypeWalker.SerializeType(type,
				_basicTypeCache,
				typeInfo,
				RefnumHelpers,
				needQuoting);
		}
	}
}
