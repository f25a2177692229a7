// Stand-in for the outside compiler's helpers for the names of compiled roots. A runtime string
// is "[component::]name", optionally followed by "|" and extra information; a "|" inside the
// name is written doubled ("||").
using System;
using System.Linq;
using System.Text;
using NationalInstruments.Core;

namespace NationalInstruments.Compiler
{
    /// <summary>A compiled root's name, parsed from a runtime string.</summary>
    public sealed class DfirRootName
    {
        internal DfirRootName(string name, string extraInfo)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            ExtraInfo = extraInfo ?? string.Empty;
        }

        /// <summary>The root's name (with its component prefix, if any).</summary>
        public string Name { get; }

        /// <summary>The extra information stored with the name; empty when there is none.</summary>
        public string ExtraInfo { get; }
    }

    /// <summary>Converts between runtime strings, root names and editor names.</summary>
    public static class ExtendedQualifiedNameHelper
    {
        private const char ExtraInfoSeparator = '|';

        private const string ComponentSeparator = "::";

        /// <summary>Splits a runtime string into its name and extra information.</summary>
        public static DfirRootName ParseDfirRootNameFromRuntimeString(string runtimeString)
        {
            if (runtimeString == null)
            {
                throw new ArgumentNullException(nameof(runtimeString));
            }
            var name = new StringBuilder(runtimeString.Length);
            for (int i = 0; i < runtimeString.Length; i++)
            {
                char c = runtimeString[i];
                if (c == ExtraInfoSeparator)
                {
                    if (i + 1 < runtimeString.Length && runtimeString[i + 1] == ExtraInfoSeparator)
                    {
                        name.Append(c);
                        i++;
                        continue;
                    }
                    return new DfirRootName(name.ToString(), runtimeString.Substring(i + 1));
                }
                name.Append(c);
            }
            return new DfirRootName(name.ToString(), string.Empty);
        }

        /// <summary>The runtime string of a root name without extra information.</summary>
        public static string DfirRootNameToRuntimeString(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            return name.Replace(ExtraInfoSeparator.ToString(), new string(ExtraInfoSeparator, 2));
        }

        /// <summary>
        /// The name the editor knows a runtime executable by: the runtime string without its
        /// component prefix, qualified by the target's name.
        /// </summary>
        public static string RuntimeNameToEditorName(string runtimeName, QualifiedName targetName)
        {
            if (runtimeName == null)
            {
                throw new ArgumentNullException(nameof(runtimeName));
            }
            int separator = runtimeName.IndexOf(ComponentSeparator, StringComparison.Ordinal);
            string name = separator < 0 ? runtimeName : runtimeName.Substring(separator + ComponentSeparator.Length);
            return targetName == null ? name : new QualifiedName(targetName.Names.Concat(new[] { name })).ToString();
        }
    }
}
