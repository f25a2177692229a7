using NationalInstruments.Compiler;
using NationalInstruments.Core;
using NationalInstruments.Restricted.NativeTarget.Runtime;

namespace NationalInstruments.Restricted.NativeTarget
{
   public static class NativeExecutableIdExtensions
   {
      /// <summary>
      /// Parses the document name from the executable id.
      /// If an extended root name was stored in the name, the return value will only contain the 
      /// document name.
      /// If you need the extra info stored in the name, use <see cref="GetDocumentExtraInfo"/>.
      /// </summary>
      public static string GetDocumentName( this NativeExecutableId executableId )
      {
         // Parsing and then rebuilding the runtime string drops any extra info that follows the
         // root name.
         return ExtendedQualifiedNameHelper.DfirRootNameToRuntimeString(ExtendedQualifiedNameHelper.ParseDfirRootNameFromRuntimeString( executableId.Name ).Name);
      }

      /// <summary>
      /// Parses any extra info portion of the executable id name.
      /// Returns an empty string if the name does not contain any extra info.
      /// </summary>
      public static string GetDocumentExtraInfo( this NativeExecutableId executableId )
      {
         // Returns only the part that GetDocumentName removes.
         return ExtendedQualifiedNameHelper.ParseDfirRootNameFromRuntimeString( executableId.Name ).ExtraInfo;
      }

      public static NativeExecutableId ToManagedEditorId(this MarshallableExecutableId executableId, QualifiedName targetName)
      {
         string runtimeExecutableIdString = executableId.Name;
         // The component name comes from the runtime string, before that string is converted into
         // an editor name.
         string componentName = NationalInstruments.ExecutionFramework.RuntimeNameHelper.GetComponentNameFromRuntimeString(runtimeExecutableIdString);

         string editorExecutableIdString = ExtendedQualifiedNameHelper.RuntimeNameToEditorName(
             runtimeExecutableIdString,
             targetName);


         // The clone number and native context are copied over unchanged; only the name is changed
         // for the editor.
         return new NativeExecutableId(editorExecutableIdString, executableId.CloneNumber, executableId.NativeLVContext, componentName);
      }
   }
}
