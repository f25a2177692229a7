using System;
using System.Linq;
using NationalInstruments.Core;
using NationalInstruments.DataValues;

namespace NationalInstruments.NativeTarget.Runtime
{
	/// <summary>
	/// The refnum information needed by the code generation to produce the correct code
	/// </summary>
	public struct RefnumNativeExecutionInformation
	{
		/// <summary>
		/// Each factory fills every field it does not take with its empty value: TagType 0, null
		/// names and ClassId None. Only the overload built for it sets AdditionalStringToSerialize.
		/// </summary>
		public static RefnumNativeExecutionInformation FormRefnumInfoForRefnum(RefnumKind refnumKind)
		{
			return new RefnumNativeExecutionInformation
			{
				RefnumKind = refnumKind,
				TagType = 0,
				TypeName = null,
				ClassName = null,
				ClassId = ExecutionReferenceNativeClassId.None
			};
		}

		public static RefnumNativeExecutionInformation FormRefnumInfoForRefnumWithAdditionalStringToSerialize(RefnumKind refnumKind, string additionalStringToSerialize)
		{
			return new RefnumNativeExecutionInformation
			{
				RefnumKind = refnumKind,
				TagType = 0,
				TypeName = null,
				ClassName = null,
				ClassId = ExecutionReferenceNativeClassId.None,
				AdditionalStringToSerialize = additionalStringToSerialize
			};
		}

		/// <summary>
		/// Execution references always use RefnumKind.LVObjRefnum, so only ClassId tells them
		/// apart. Equality does not compare ClassId.
		/// </summary>
		public static RefnumNativeExecutionInformation FormRefnumInfoForExecutionReference(ExecutionReferenceNativeClassId classId)
		{
			return new RefnumNativeExecutionInformation
			{
				RefnumKind = RefnumKind.LVObjRefnum,
				TagType = 0,
				TypeName = null,
				ClassName = null,
				ClassId = classId
			};
		}

		public static RefnumNativeExecutionInformation FormRefnumInfoForRefnum(RefnumKind refnumKind, string typeName, string className)
		{
			return new RefnumNativeExecutionInformation
			{
				RefnumKind = refnumKind,
				TagType = 0,
				TypeName = typeName,
				ClassName = className,
				ClassId = ExecutionReferenceNativeClassId.None
			};
		}

		/// <summary>
		/// Plain tags are recorded as RefnumKind.Unused1Refnum with the given TagType. No other
		/// factory here sets that kind.
		/// </summary>
		public static RefnumNativeExecutionInformation FormRefnumInfoForTag(TagType tagType)
		{
			return new RefnumNativeExecutionInformation
			{
				RefnumKind = RefnumKind.Unused1Refnum,
				TagType = tagType,
				TypeName = null,
				ClassName = null,
				ClassId = ExecutionReferenceNativeClassId.None
			};
		}

		public static RefnumNativeExecutionInformation FormRefnumInfoForGenericClassRefnum(string typeName, string className)
		{
			return new RefnumNativeExecutionInformation
			{
				RefnumKind = RefnumKind.GenClassRefnum,
				TagType = 0,
				TypeName = typeName,
				ClassName = className,
				ClassId = ExecutionReferenceNativeClassId.None
			};
		}

		public static RefnumNativeExecutionInformation FormRefnumInfoForTagRefnum(string typeName, string className)
		{
			return new RefnumNativeExecutionInformation
			{
				RefnumKind = RefnumKind.GenClassTagRefnum,
				TagType = 0,
				TypeName = typeName,
				ClassName = className,
				ClassId = ExecutionReferenceNativeClassId.None
			};
		}

		/// <summary>
		/// Generic class tags pair RefnumKind.GenericRefnum with TagType.CppClassObjectI32, so
		/// SerializeTag writes that tag number followed by the class name.
		/// </summary>
		public static RefnumNativeExecutionInformation FormRefnumInfoForGenericClassTag(string className)
		{
			return new RefnumNativeExecutionInformation
			{
				RefnumKind = RefnumKind.GenericRefnum,
				TagType = TagType.CppClassObjectI32,
				TypeName = null,
				ClassName = className,
				ClassId = ExecutionReferenceNativeClassId.None
			};
		}

		public static RefnumNativeExecutionInformation FormRefnumInfoForGenericClassTag(string typeName, string className)
		{
			return new RefnumNativeExecutionInformation
			{
				RefnumKind = RefnumKind.GenericRefnum,
				TagType = TagType.CppClassObjectI32,
				TypeName = typeName,
				ClassName = className,
				ClassId = ExecutionReferenceNativeClassId.None
			};
		}

		/// <summary>
		/// User-defined refnums reuse the generic class layout, so these two factories give the
		/// same values as the ones they call.
		/// </summary>
		public static RefnumNativeExecutionInformation FormRefnumInfoForUserDefinedRefnum(string typeName, string className)
		{
			return FormRefnumInfoForGenericClassRefnum(typeName, className);
		}

		public static RefnumNativeExecutionInformation FormRefnumInfoForUserDefinedTagRefnum(string typeName, string className)
		{
			return FormRefnumInfoForTagRefnum(typeName, className);
		}
		public RefnumKind RefnumKind { get; private set; }
		public TagType TagType { get; private set; }
		public string TypeName { get; private set; }
		public string ClassName { get; private set; }
		public ExecutionReferenceNativeClassId ClassId { get; private set; }
		public string AdditionalStringToSerialize { get; private set; }
		public override bool Equals(Object obj)
		{
			return obj is RefnumNativeExecutionInformation && this == (RefnumNativeExecutionInformation)obj;
		}
		public override int GetHashCode()
		{
			return RefnumKind.GetHashCode() ^ TagType.GetHashCode() ^ (TypeName?.GetHashCode() ?? 0) & (ClassName?.GetHashCode() ?? 0);
		}
		/// <summary>
		/// Equality compares RefnumKind, TagType, TypeName and ClassName only. Values that differ
		/// only in ClassId or AdditionalStringToSerialize compare equal. Names compare ordinally,
		/// and two nulls match.
		/// </summary>
		public static bool operator ==(RefnumNativeExecutionInformation @this, RefnumNativeExecutionInformation other)
		{
			return @this.RefnumKind == other.RefnumKind && @this.TagType == other.TagType
				&& @this.TypeName == other.TypeName && @this.ClassName == other.ClassName;
		}
		public static bool operator !=(RefnumNativeExecutionInformation @this, RefnumNativeExecutionInformation other)
		{
			return !(@this == other);
		}
	}

	/// <summary>
	/// Helpers for serializing strings with decorations.
	/// </summary>
	public static class JsonSerializationHelper
	{
		public const String Comma = @",";
		public const String Colon = @":";
		public const String NewLine = "\n";
		public const String ArrayStart = @"[";
		public const String ArrayEnd = @"]";

		/// <summary>
		/// Surrounds the input string with quotes, exactly
		/// </summary>
		public static String Quote(String input)
		{
			// No characters are escaped, so the input must already be valid JSON string content. A
			// null input yields just the two quote characters.
			return "\"" + input + "\"";
		}

		/// <summary>
		/// Makes an input string a proper Json serialized string (includes the "" delimiters)
		/// </summary>
		public static String MakeStringLiteral(String input)
		{
			return EscapeStringLiteral(input, true);
		}

		/// <summary>
		/// Serializes a tag to the Json format expected by the runtime engine
		/// </summary>
		public static string SerializeTag(RefnumNativeExecutionInformation refnumInfo)
		{
			// The output is T, then the numeric tag, then, when a class name is present, a colon
			// and the name wrapped in backslash-quote pairs. For tag value 5 and class Foo this
			// gives T5:\"Foo\", text meant to sit inside an already quoted JSON string. The class
			// name is appended as is.
			using (PooledStringBuilder pooledStringBuilder = new PooledStringBuilder(@"T"))
			{
				pooledStringBuilder.Append((int)refnumInfo.TagType);
				if (refnumInfo.ClassName != null)
				{
					pooledStringBuilder.Append(":\\\"");
					pooledStringBuilder.Append(refnumInfo.ClassName);
					pooledStringBuilder.Append("\\\"");
				}
				return pooledStringBuilder.ToString();
			}
		}

		/// <summary>
		/// Escapes a string literal so that it can be sent to the JSON serialized
		/// </summary>
		/// <param name="fieldName">Field name.</param>
		public static string EscapeStringLiteralTwiceForJsonSerialization(string fieldName)
		{
			//the full serialization is: first, adding tabs and such, then, adding backslaces to fix up the encodings that the first process added
			String escapedOnce = EscapeStringLiteral(fieldName, true);

			//add backslashes before quotes, backslashes and newlines
			String escapedTwice = EscapeStringLiteral(escapedOnce, false);
			// The second pass runs over the quoted output of the first, so the quotes and
			// backslashes added there are escaped again. This lets the result be nested inside
			// another JSON string.
			return escapedTwice;
		}

		/// <summary>
		///Takes in a quote string and escapes the needed characters (tabs, newlines)
		/// </summary>
		/// <param name="text">The text to escape</param>
		/// <param name="addSurroundingQuotes">Should the properly formatted string include surrounding quotes?</param>
		/// <returns>The input string with the characters escaped</returns>
		public static string EscapeStringLiteral(string text, bool addSurroundingQuotes)
		{
			// All escaping in this helper goes through this one call, so MakeStringLiteral and the
			// double escape stay consistent with each other.
			return DataRange.EscapeStringRange(text, addSurroundingQuotes);
		}

		/// <summary>
		///Takes in a text string and unescapes the needed characters (tabs, newlines)
		/// </summary>
		public static string UnescapeStringLiteral(string text)
		{
			return StringUtilities.UnescapeJsonQuotedStringWithBackslashes(text);
		}
	}
}
