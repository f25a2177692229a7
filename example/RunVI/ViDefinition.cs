using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NationalInstruments.NativeTarget.Runtime;

namespace RunVI
{
    /// <summary>
    /// The host's view of a compiled VI: its data items, read from the VI definition file that
    /// the engine stand-in loads (lines "item &lt;index&gt; control|indicator &lt;name&gt; &lt;type text&gt;").
    /// </summary>
    public sealed class ViDefinition
    {
        private static readonly Dictionary<string, Type> _clrTypes = new Dictionary<string, Type>
        {
            { "\"I8\"", typeof(sbyte) }, { "\"I16\"", typeof(short) }, { "\"I32\"", typeof(int) }, { "\"I64\"", typeof(long) },
            { "\"U8\"", typeof(byte) }, { "\"U16\"", typeof(ushort) }, { "\"U32\"", typeof(uint) }, { "\"U64\"", typeof(ulong) },
            { "\"F32\"", typeof(float) }, { "\"F64\"", typeof(double) }, { "\"Bool\"", typeof(bool) }, { "\"String\"", typeof(string) },
        };

        /// <summary>Reads the data items of the definition file.</summary>
        public ViDefinition(string path)
        {
            RuntimeName = Path.GetFileName(path);
            Folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Items = File.ReadAllLines(path)
                .Select(line => line.Trim().Split(new[] { ' ' }, 5, StringSplitOptions.RemoveEmptyEntries))
                .Where(words => words.Length == 5 && words[0] == "item")
                .Select(words => new DataItem(int.Parse(words[1], CultureInfo.InvariantCulture), words[2] == "control", words[3], ClrType(words[4].Trim())))
                .OrderBy(item => item.Index)
                .ToArray();
            SubVIs = File.ReadAllLines(path)
                .Select(line => line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(words => words.Length == 3 && words[0] == "step" && words[1] == "call")
                .Select(words => words[2])
                .Distinct()
                .ToArray();
        }

        /// <summary>The managed type of a data item's values: of a scalar, its own; else left to the library.</summary>
        private static Type ClrType(string typeText) => _clrTypes.TryGetValue(typeText, out var type) ? type : typeof(object);

        /// <summary>The VI's runtime name: its file name.</summary>
        public string RuntimeName { get; }

        /// <summary>The folder the engine loads the VI from.</summary>
        public string Folder { get; }

        /// <summary>The data items, by index.</summary>
        public IReadOnlyList<DataItem> Items { get; }

        /// <summary>The runtime names of the subVIs its diagram calls (lines "step call &lt;runtime name&gt;").</summary>
        public IReadOnlyList<string> SubVIs { get; }

        /// <summary>Data item names and their dataspace indices.</summary>
        public Dictionary<string, int> DataItemMap => Items.ToDictionary(item => item.Name, item => item.Index);

        /// <summary>One storage per data item, by index.</summary>
        public INativeDataItemStorage[] DataItemStorages => Items.Select(item => (INativeDataItemStorage)new BasicNativeDataItemStorage(item.ClrType)).ToArray();

        /// <summary>A data item of the VI.</summary>
        public sealed class DataItem
        {
            internal DataItem(int index, bool isControl, string name, Type clrType)
            {
                Index = index;
                IsControl = isControl;
                Name = name;
                ClrType = clrType;
            }

            /// <summary>Dataspace index.</summary>
            public int Index { get; }

            /// <summary>True for a control, false for an indicator.</summary>
            public bool IsControl { get; }

            /// <summary>Name on the panel.</summary>
            public string Name { get; }

            /// <summary>Managed type of its values.</summary>
            public Type ClrType { get; }

            /// <summary>Parses a value given as text.</summary>
            public object Parse(string text) => Convert.ChangeType(text, ClrType, CultureInfo.InvariantCulture);
        }
    }
}
