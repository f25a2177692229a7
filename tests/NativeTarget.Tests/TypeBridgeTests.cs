/*
 * Checks the bridge between managed data types and the engine. NIType values are turned into
 * native types through the default JSON type serialization and read back with NativeMarshal, and
 * native type keys are compared. A base64 type text and flattened value are unflattened into a
 * managed cluster, and a VI's dataspace carries composite values in and out. Each test instance
 * has its own target, which Dispose uninitializes, and its own NativeMarshal on the shared engine
 * library. Native types sit in using blocks so each engine type is released after its check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NationalInstruments;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.NativeTarget.Runtime.Marshaling;
using RunVI;
using Xunit;
using static NativeTarget.Tests.MarshalingTests;

namespace NativeTarget.Tests
{
    /// <summary>
    /// Types from NIType to the engine through the JSON type text and back, flattened types and
    /// values to managed values, and composite values through a VI's dataspace.
    /// </summary>
    [Collection(EngineCollection.Name)]
    public class TypeBridgeTests : IDisposable
    {
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);
        private readonly NativeRuntimeExecutionLibrary _library;
        private readonly NativeMarshal _marshal;
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own target, and
        /// Dispose pairs with this.
        /// </summary>
        private readonly LocalNativeRuntimeExecutionTarget _target = EngineHost.CreateTarget();

        public TypeBridgeTests(EngineFixture engine)
        {
            _library = engine.Library;
            _marshal = new NativeMarshal(_library, JsonTypeSerialization.Default);
        }

        public void Dispose()
        {
            _target.Uninitialize();
        }

        /// <summary>
        /// Builds an engine type from an NIType through the JSON serialization; the caller owns the
        /// result and must dispose it.
        /// </summary>
        private NativeDataType Native(NIType type) => NativeDataType.FromNIType(type, JsonTypeSerialization.Default, _library);

        private static NIType Typedef(string name, NIType type) => type.MakeTypedef(name);

        [Fact]
        public void NIType_ThroughTheEngineAndBack_IsTheSameType()
        {
            var types = new List<NIType>
            {
                PFTypes.Int8, PFTypes.Int16, PFTypes.Int32, PFTypes.Int64, PFTypes.UInt8, PFTypes.UInt16, PFTypes.UInt32, PFTypes.UInt64,
                PFTypes.Single, PFTypes.Double, PFTypes.Boolean, PFTypes.String, PFTypes.Path, PFTypes.Timestamp,
                PFTypes.ComplexSingle, PFTypes.ComplexDouble,
                PFTypes.Factory.MakeFixedPoint(true, 16, 4), PFTypes.Factory.MakeFixedPoint(false, 40, 33),
                FixedPointTypeHelper.SetUnsupportedCGOverflow(PFTypes.Factory.MakeFixedPoint(true, 8, 8)),
                PFTypes.Factory.MakeComplexFixedPoint(true, 24, 10),
                Enum(PFTypes.UInt8, "Off", "On"), Enum(PFTypes.UInt16, "A \"quoted\" \\ name", "\u00e9t\u00e9"), Enum(PFTypes.UInt32, "Only"),
                PFTypes.DoubleArray1D, PFTypes.String.MakeArray(2), PFTypes.Int32.MakeFixedSizeArray(new[] { 2, 3 }),
                Cluster(("a", PFTypes.Int32), ("b, c", PFTypes.StringArray1D), ("inner", Cluster(("x", PFTypes.Path), ("y", PFTypes.Timestamp)))),
                Typedef("Color", Enum(PFTypes.UInt16, "Red", "Green")),
                Typedef("Point", Cluster(("x", PFTypes.Double), ("y", Typedef("Unit", PFTypes.Double)))).MakeArray(1),
                PFTypes.Error,
            };
            foreach (var type in types)
            {
                using (var nativeType = Native(type))
                {
                    // Each type must come back equal. This includes enum names with quotes,
                    // backslashes and non-ASCII letters, a field name containing a comma, nested
                    // clusters, a typedef nested inside an array of a typedef cluster, and a
                    // fixed-point type carrying its unsupported-overflow setting.
                    Assert.Equal(type, _marshal.GetNIType(nativeType));
                }
            }
        }

        [Fact]
        public void TypeKeys_AreEqualForEqualTypesAndDifferForDifferentNamesOrTypedefs()
        {
            var point = Cluster(("x", PFTypes.Double), ("y", PFTypes.Double));
            using (var first = Native(point))
            using (var second = Native(point))
            using (var otherNames = Native(Cluster(("x", PFTypes.Double), ("z", PFTypes.Double))))
            using (var typedef = Native(point.MakeTypedef("Point")))
            using (var otherEnum = Native(Enum(PFTypes.UInt8, "Off", "Of")))
            using (var sameEnum = Native(Enum(PFTypes.UInt8, "Off", "On")))
            using (var sameEnumAgain = Native(Enum(PFTypes.UInt8, "Off", "On")))
            {
                // Type keys are equal for two conversions of the same type. They differ when a
                // field name changes, when a typedef wraps the type, or when an enum item name
                // differs by one letter.
                Assert.Equal(first.TypeKey, second.TypeKey);
                Assert.NotEqual(first.TypeKey, otherNames.TypeKey);
                Assert.NotEqual(first.TypeKey, typedef.TypeKey);
                Assert.Equal(sameEnum.TypeKey, sameEnumAgain.TypeKey);
                Assert.NotEqual(sameEnum.TypeKey, otherEnum.TypeKey);
                // The engine keeps the changed cluster's field names as given.
                Assert.Equal(new[] { "x", "z" }, NativeClusterInfoNames(otherNames));
            }
        }

        /// <summary>
        /// Reads each element's name from the engine type in order, disposing every element type
        /// after taking its name.
        /// </summary>
        private string[] NativeClusterInfoNames(NativeDataType cluster) =>
            Enumerable.Range(0, (int)_library.GetNativeDataTypeNumberOfElements(cluster))
                .Select(i => { using (var field = cluster.GetElementType(i)) { return field.Name; } }).ToArray();

        [Fact]
        public void UnflattenToManagedData_TurnsAFlattenedTypeAndValueIntoTheValue()
        {
            // A JSON string literal holding a cluster of an I16, a string, a 1-D F64 array and a
            // path; it is base64-encoded before being passed.
            string typeText = "\"{\\\"id\\\":I16,\\\"name\\\":String,\\\"values\\\":[*]F64,\\\"where\\\":Path}\"";
            var flattened = new MemoryStream();
            using (var writer = new BinaryWriter(flattened, Encoding.UTF8))
            {
                // BinaryWriter writes little-endian, in field order. The I16 comes first, then the
                // string as an int32 byte count and its UTF-8 bytes, then the array as an int32
                // length of 2 and two doubles. Last is the path as its type, a component count of
                // 1, and the component "dir" with its length of 3.
                writer.Write((short)-2);
                var name = Encoding.UTF8.GetBytes("\u00fcber");
                writer.Write(name.Length);
                writer.Write(name);
                writer.Write(2);
                writer.Write(0.25);
                writer.Write(-8.0);
                writer.Write((int)NativeDataLibrary.NativePathType.RelativePath);
                writer.Write(1);
                writer.Write(3);
                writer.Write(Encoding.UTF8.GetBytes("dir"));
            }

            // The engine memory it unflattens into is freed, whether the value fits its type or not.
            GC.Collect();
            // Pending finalizers run first so that engine blocks freed by earlier objects'
            // finalizers do not change the count between the two readings.
            GC.WaitForPendingFinalizers();
            long before = DebuggingTests.LiveBlocks();
            // Both arguments are base64 text, and the result is an ICluster whose field names and
            // order come from the type text.
            var value = (ICluster)_target.UnflattenToManagedData(Convert.ToBase64String(Encoding.UTF8.GetBytes(typeText)), Convert.ToBase64String(flattened.ToArray()));

            Assert.Equal(new[] { "id", "name", "values", "where" }, value.Names);
            Assert.Equal((short)-2, value[0]);
            Assert.Equal("\u00fcber", value[1]);
            Assert.Equal(new[] { 0.25, -8.0 }, value[2]);
            // The relative path comes back with its single component "dir".
            Assert.Equal(new NIPath(NIPathType.Relative, new[] { "dir" }), value[3]);
            // Bytes left over, or too few, do not fit the type.
            Assert.ThrowsAny<Exception>(() => _target.UnflattenToManagedData(Convert.ToBase64String(Encoding.UTF8.GetBytes("\"I32\"")), Convert.ToBase64String(new byte[5])));
            // The count is read after the failing call as well, so a thrown unflatten must also
            // have released its engine memory.
            Assert.Equal(before, DebuggingTests.LiveBlocks());
        }

        [Fact]
        public void CompositeValues_GoThroughAVIsDataspace()
        {
            // The host's view of these items (their managed types) is given here: ViDefinition knows scalars only.
            var names = new[] { "Record", "Mode", "Gain", "Matrix", "When", "RecordOut", "ModeOut", "GainOut", "MatrixOut", "WhenOut" };
            // Maps each item name to its index, which is also the item's position in the storage
            // array.
            var map = names.Select((name, index) => new { name, index }).ToDictionary(item => item.name, item => item.index);
            var clrTypes = new[] { typeof(ICluster), typeof(ushort), typeof(Number), typeof(string[,]), typeof(PrecisionDateTime) };
            // Storage types repeat every five items, so each output has its input's managed type;
            // for example GainOut at index 7 takes 7 % 5 = 2, Number.
            var storages = names.Select((name, index) => (INativeDataItemStorage)new BasicNativeDataItemStorage(clrTypes[index % 5])).ToArray();
            EngineHost.SetVIFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VIs"));
            var reference = _library.GetVIReference("MarshalKinds.vi", 0, _target.LVContext);
            // The VI is opened with the map and storages built here, and its dataspace is where
            // inputs are set and outputs read.
            var executable = _target.GetOrCreateRuntimeVI(reference, "MarshalKinds.vi", null, map, storages, _library.MainNativeThreadDispatcher);
            var dataspace = (NativeDataspace)executable.Dataspace;
            bool stopped = false;
            // Attached before StartRun so that a stop cannot be missed.
            executable.ExecutionStopped += (sender, e) => stopped = true;

            // A nested cluster: an int, a string array with non-ASCII text, an absolute path, and
            // an inner cluster holding a Boolean and a 2-by-2 double array.
            var record = new DynamicCluster(new[] { "id", "tags", "where", "inner" }, new object[]
            {
                42, new[] { "red", "gr\u00fcn" }, new NIPath(NIPathType.Absolute, new[] { "C:", "x" }),
                new DynamicCluster(new[] { "ok", "grid" }, new object[] { true, new[,] { { 1.0, 2.0 }, { 3.0, 4.0 } } }),
            });
            var when = PrecisionDateTime.FromLabViewTime(123456789, 42, DateTimeKind.Utc);
            dataspace.SetPropertyValue("Record", record);
            dataspace.SetPropertyValue("Mode", (ushort)1);
            dataspace.SetPropertyValue("Gain", Fixed(-17.125, 14));
            dataspace.SetPropertyValue("Matrix", new[,] { { "a", "b", "c" }, { "d", "e", "\u00df" } });
            dataspace.SetPropertyValue("When", when);

            var changed = new HashSet<string>();
            // The set is locked because the dataspace may raise changes from engine threads while
            // the test reads it.
            dataspace.PropertyChanged += (sender, e) => { lock (changed) { changed.Add(e.PropertyName); } };
            executable.StartRun();
            Assert.True(EngineHost.WaitUntil(() => stopped, Patience));
            // After the stop, the test waits until all five output names (those after the first
            // five) have raised a change, since outputs can arrive after ExecutionStopped.
            Assert.True(EngineHost.WaitUntil(() => { lock (changed) { return names.Skip(5).All(changed.Contains); } }, Patience));

            var recordOut = (ICluster)dataspace.GetPropertyValue("RecordOut");
            Assert.Equal(record.Names, recordOut.Names);
            Assert.Equal(42, recordOut[0]);
            Assert.Equal(new[] { "red", "gr\u00fcn" }, recordOut[1]);
            // The path sent in comes back equal.
            Assert.Equal(record[2], recordOut[2]);
            Assert.Equal(true, ((ICluster)recordOut[3])[0]);
            Assert.Equal(new[,] { { 1.0, 2.0 }, { 3.0, 4.0 } }, ((ICluster)recordOut[3])[1]);
            Assert.Equal((ushort)1, dataspace.GetPropertyValue("ModeOut"));
            // The fixed-point gain, the 2-by-3 string matrix and the UTC timestamp must each equal
            // what was set on the matching input.
            Assert.Equal(Fixed(-17.125, 14), dataspace.GetPropertyValue("GainOut"));
            Assert.Equal(new[,] { { "a", "b", "c" }, { "d", "e", "\u00df" } }, dataspace.GetPropertyValue("MatrixOut"));
            Assert.Equal(when, dataspace.GetPropertyValue("WhenOut"));
        }
    }
}
