using System.Collections.Generic;
using System.Collections.ObjectModel;
using NationalInstruments.Compiler;
using NationalInstruments.Core.IO;
using NationalInstruments.SourceModel;

namespace NationalInstruments.NativeTarget.Runtime
{
	/// <summary>
	/// Convenience functions for converting internal VI storage paths to debugging/resolution paths in the native target system.
	/// </summary>
	public static class NativePathHelpers
	{
		/// <summary>
		/// Converts a storage path to a native (compiler, debugger) path
		/// </summary>
		/// <param name="storagePath">The storage path (nishared:merged/VI LAVa.lvlib/a_VI.vi)</param>
		/// <param name="pseudoPath">The pseudo path (&lt;NIShared&gt;:\merged\VI LAVa.lvlib\a_VI.vi)</param>
		/// <returns>Whether or not the conversion succeeded</returns>
		public static bool StoragePathToNativePseudoPath(string storagePath, out string pseudoPath)
		{
			// Unmapped schemes leave the input as the output and return false.
			pseudoPath = storagePath;
			bool converted = false;
			// Only the nishared scheme is mapped, and the dictionary uses the default
			// case-sensitive comparer.
			var storageSchemeMapping = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()
			{
				// hard-coding nishared per current behavior and the fact that we can't access the storage manager
				{"nishared","<NIShared>:"}
			});
			string storagePathWithoutScheme = storagePath;
			var scheme = StorageManagerHelpers.SplitSchemeFromStoragePath(ref storagePathWithoutScheme);
			string pseudoScheme;
			if (storageSchemeMapping.TryGetValue(scheme, out pseudoScheme))
			{
				// For example, nishared:merged/VI LAVa.lvlib/a_VI.vi becomes <NIShared>:, then a
				// separator, then merged, VI LAVa.lvlib and a_VI.vi joined by that separator.
				// Repeated slashes give empty components and so repeated separators.
				var fileNameComponents = storagePathWithoutScheme.Split('/');
				var joinCharacter = new string(LongPath.DirectorySeparatorChar, 1);
				pseudoPath = pseudoScheme + joinCharacter + string.Join(joinCharacter, fileNameComponents);
				converted = true;
			}
			return converted;
		}
	}
}
