/*
 * Round-trips measurement data, variants, refnums and LabVIEW class data through engine memory,
 * and sends waveforms and chart histories through a running VI's dataspace. The constructor
 * registers one RefnumHelper for both directions of the serializer, NIType to native type and
 * back, and gives the marshaler the target's LV context; Dispose uninitializes that target after
 * each test. RoundTrips writes several values one after another into a single buffer and reads
 * after each write, so it also checks that leftovers from earlier values do not survive. Waveform
 * and Digital build input values; Rows flattens a 2D chart history so it can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.NativeTarget.Runtime.Marshaling;
using NationalInstruments.Restricted;
using NationalInstruments.Restricted.NativeTarget;
using RunVI;
using Xunit;
using static NativeTarget.Tests.MarshalingTests;

namespace NativeTarget.Tests
{
    /// <summary>
    /// Waveforms, digital data, error clusters, variants, refnums and tags, class data, chart
    /// histories and data wrappers written into engine memory and read back, through the types the
    /// library makes from NITypes (refnums described by a host's refnum helper); waveforms through a
    /// VI's dataspace.
    /// </summary>
    [Collection(EngineCollection.Name)]
    public class MeasurementAndVariantTests : IDisposable
    {
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Start time shared by every waveform these helpers build, so a waveform and its read-back
        /// copy compare equal on timing.
        /// </summary>
        private static readonly PrecisionDateTime Start = PrecisionDateTime.FromLabViewTime(3_600_000_000, 0x4000_0000_0000_0000, DateTimeKind.Utc);
        private static readonly NIType VIRefnumType = PFTypes.Factory.MakeRefnum(RefnumKind.LVObjRefnum);
        private static readonly NIType TagRefnumType = PFTypes.Factory.MakeRefnum(RefnumKind.GenClassTag);
        private static readonly NIType QueueRefnumType = PFTypes.Factory.MakeRefnum(RefnumKind.QueueRefnum);
        /// <summary>
        /// A class type known only by its qualified name; reading a fresh buffer of it gives the
        /// class's default object.
        /// </summary>
        private static readonly NIType ClassType = PFTypes.Factory.DefineUserDefinedClass("Shapes.lvlib:Circle.lvclass").CreateType();
        private readonly NativeRuntimeExecutionLibrary _library;
        /// <summary>
        /// A fresh local target per test instance; the marshaler and the dataspace tests use its LV
        /// context, and Dispose releases it.
        /// </summary>
        private readonly LocalNativeRuntimeExecutionTarget _target = EngineHost.CreateTarget();
        private readonly NativeJsonTypeSerialization _serializer;
        private readonly NativeMarshal _marshal;

        public MeasurementAndVariantTests(EngineFixture engine)
        {
            _library = engine.Library;
            // One helper instance is shared by both lazy imports, so NIType-to-native and
            // native-to-NIType use the same refnum mapping.
            var helper = new RefnumHelper();
            _serializer = new NativeJsonTypeSerialization
            {
                ImportedRefnumHelpersForNITypeToNativeDataType = new[] { new Lazy<IRefnumNativeExecutionJSONSerializerHelper>(() => helper) },
                ImportedRefnumHelpersForNativeDataTypeToNIType = new[] { new Lazy<IRefnumNativeDataTypeToNITypeExecutionHelper>(() => helper) },
            };
            _marshal = new NativeMarshal(_library, _serializer, _target.LVContext);
        }

        public void Dispose()
        {
            _target.Uninitialize();
        }

        /// <summary>
        /// The host's refnum helper: VI refnums carry their connector pane (encoded with
        /// VIRefnumJsonSerializationHelpers), tag refnums their class, other refnums their kind.
        /// </summary>
        private sealed class RefnumHelper : IRefnumNativeExecutionJSONSerializerHelper, IRefnumNativeDataTypeToNITypeExecutionHelper
        {
            /// <summary>
            /// Accepts only the three refnum types declared above; any other refnum gets no
            /// information from this helper.
            /// </summary>
            public bool HandlesRefnumType(NIType refnumType) =>
                refnumType.Equals(VIRefnumType) || refnumType.Equals(TagRefnumType) || refnumType.Equals(QueueRefnumType);

            public RefnumNativeExecutionInformation GetNativeExecutionInformation(NIType refnumType)
            {
                if (refnumType.Equals(VIRefnumType))
                {
                    var parameter = PFTypes.Factory.MakeParameter(PFTypes.Double, "x", NIParameterPassingRule.ByReference, NIParameterPassingRule.ByReference, true);
                    // The extra string joins connector pane size, pane position and the encoded
                    // parameter with semicolons.
                    return RefnumNativeExecutionInformation.FormRefnumInfoForRefnumWithAdditionalStringToSerialize(RefnumKind.LVObjRefnum,
                        VIRefnumJsonSerializationHelpers.EncodeConnectorPaneSize(40, 60) + ";" +
                        VIRefnumJsonSerializationHelpers.EncodeConnectorPanePositionValue("Left3") + ";" +
                        VIRefnumJsonSerializationHelpers.GetPtabValue(parameter));
                }
                // Tag refnums also carry their class, given here as a name pair; queue refnums
                // carry only their kind.
                return refnumType.Equals(TagRefnumType)
                    ? RefnumNativeExecutionInformation.FormRefnumInfoForRefnum(RefnumKind.GenClassTag, "Tag", "Shared Variable")
                    : RefnumNativeExecutionInformation.FormRefnumInfoForRefnum(RefnumKind.QueueRefnum);
            }

            public NIType GetNIType(NativeDataType nativeDataType, IJsonTypeSerialization serializer) =>
                PFTypes.Factory.MakeRefnum(NativeDataTypeToNITypeVisitor.ToRefnumKind(nativeDataType.RefnumFlavor));
        }

        private NativeDataType Native(NIType type) => NativeDataType.FromNIType(type, _serializer, _library);

        /// <summary>Writes each value in turn into one data buffer of the type and reads it back after each write.</summary>
        private object[] RoundTrips(NIType type, NativeMarshal marshal, params object[] values)
        {
            // The native type is created through this class's serializer, so refnum types go
            // through RefnumHelper.
            using (var nativeType = Native(type))
            {
                IntPtr buffer = _library.AllocateTdrDataBuffer(nativeType, false);
                try
                {
                    // ToArray runs every write and read while the buffer still exists, before the
                    // finally block frees it; a lazy Select would read freed memory.
                    return values.Select(value =>
                    {
                        marshal.Write(buffer, nativeType, value);
                        return marshal.Read(buffer, nativeType);
                    }).ToArray();
                }
                finally
                {
                    _library.DeflateNativeData(nativeType, buffer);
                    _library.DSDisposePointer(buffer);
                }
            }
        }

        private object RoundTrip(NIType type, object value) => RoundTrips(type, _marshal, value)[0];

        private static ITimedWaveform Waveform<T>(T[] samples, double interval, params (string Name, object Value)[] properties)
        {
            // Complex sample types need the complex waveform factory and service; every other T
            // goes through the analog ones.
            bool complex = typeof(T) == typeof(ComplexSingle) || typeof(T) == typeof(ComplexDouble);
            var waveform = complex ? WaveformHelpers.CreateComplexWaveform<T>(0) : WaveformHelpers.CreateAnalogWaveform<T>(0);
            if (complex)
            {
                // Samples are loaded after the waveform is created empty with size 0, so the
                // waveform's length is the length of the samples array.
                waveform.GetService<IComplexWaveformService2<T>>().LoadDataNoChangedEvent(samples);
            }
            else
            {
                waveform.GetService<IAnalogWaveformService2<T>>().LoadDataNoChangedEvent(samples);
            }
            waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan(interval), Start);
            foreach (var property in properties)
            {
                // Extended properties are set after timing, so a property such as
                // NI.DeltaTimeOverride sits beside a regular interval.
                waveform.ExtendedProperties[property.Name] = property.Value;
            }
            return waveform;
        }

        private static DigitalWaveform Digital(DigitalState[,] states, uint[] transitions, bool timed)
        {
            var waveform = WaveformHelpers.CreateDigitalWaveform(0, 0);
            var service = waveform.GetService<IDigitalWaveformService>();
            service.LoadData(states);
            // An untimed waveform gets empty timing, which is how the digital tables below are
            // built.
            service.SetTimingNoChangedEvent(timed ? PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan(0.001), Start) : PrecisionWaveformTiming.Empty);
            // Transitions are kept as an extended property, so waveform equality in the tests also
            // compares them.
            waveform.ExtendedProperties["NI.TransitionsToCompressData"] = transitions;
            return waveform;
        }

        [Fact]
        public void AnalogAndComplexWaveforms_OfEachSampleType_RoundTrip()
        {
            void Check<T>(NIType type, params T[] samples)
            {
                // Every waveform carries the same two properties, one string and one double, so
                // properties are checked for each sample type.
                var waveform = Waveform(samples, 0.25, ("NI.ChannelName", "Dev1/ai0"), ("gain", 2.5));
                Assert.Equal(waveform, RoundTrip(type, waveform));
            }
            Check(PFTypes.Int8AnalogWaveform, sbyte.MinValue, (sbyte)0, sbyte.MaxValue);
            Check(PFTypes.Int16AnalogWaveform, short.MinValue, (short)7);
            Check(PFTypes.Int32AnalogWaveform, int.MinValue, 1, int.MaxValue);
            Check(PFTypes.Int64AnalogWaveform, long.MinValue, long.MaxValue);
            Check(PFTypes.UInt8AnalogWaveform, (byte)1, byte.MaxValue);
            Check(PFTypes.UInt16AnalogWaveform, (ushort)2, ushort.MaxValue);
            Check(PFTypes.UInt32AnalogWaveform, 3u, uint.MaxValue);
            Check(PFTypes.UInt64AnalogWaveform, 4ul, ulong.MaxValue);
            Check(PFTypes.SingleAnalogWaveform, -1.5f, 2.25f);
            Check(PFTypes.DoubleAnalogWaveform, Math.PI, -1e300, 0.0);
            // An empty sample array must round-trip as a waveform with no samples, not as a
            // failure.
            Check(PFTypes.DoubleAnalogWaveform, new double[0]);
            Check(PFTypes.ComplexSingleAnalogWaveform, new ComplexSingle(1, -1), new ComplexSingle(0.5f, 2));
            Check(PFTypes.ComplexDoubleAnalogWaveform, new ComplexDouble(-3, 4));

            // A delta the timing cannot hold travels as the override and comes back as written.
            var zeroDelta = Waveform(new[] { 1.0, 2.0 }, 1.0, ("NI.DeltaTimeOverride", 0.0));
            // Written with a regular interval of 1.0 and an override of 0.0; the read copy keeps
            // the override and both samples.
            var read = (AnalogWaveform<double>)RoundTrip(PFTypes.DoubleAnalogWaveform, zeroDelta);
            Assert.Equal(0.0, read.ExtendedProperties["NI.DeltaTimeOverride"]);
            Assert.Equal(new[] { 1.0, 2.0 }, read.GetService<IAnalogWaveformService2<double>>().GetBuffer());
        }

        [Fact]
        public void DigitalWaveformsAndTables_TwoDifferentValuesWrittenInTurn_EachComeBackAsWritten()
        {
            var first = Digital(new[,] { { DigitalState.ForceUp, DigitalState.ForceDown }, { DigitalState.CompareHigh, DigitalState.ForceOff }, { DigitalState.NoAction, DigitalState.ForceUp } }, new uint[] { 0, 2 }, true);
            var second = Digital(new[,] { { DigitalState.CompareLow, DigitalState.CompareUnknown, DigitalState.CompareOff } }, new uint[] { 1 }, true);
            // Both values go into one buffer in turn; the second has one row of three states
            // against the first's three rows of two, so a resize that kept old data would fail.
            Assert.Equal(new object[] { first, second }, RoundTrips(PFTypes.DigitalWaveform, _marshal, first, second));

            var table = Digital(new[,] { { DigitalState.ForceUp }, { DigitalState.ForceOff } }, new uint[] { 5, 6, 7 }, false);
            var other = Digital(new[,] { { DigitalState.CompareHigh, DigitalState.ForceDown } }, new uint[] { 9 }, false);
            // The third write is null, read after a two-element table, which shows null does not
            // leave the earlier table in place.
            var tables = RoundTrips(PFTypes.DigitalTable, _marshal, table, other, null);
            Assert.Equal(new object[] { table, other }, tables.Take(2));
            // Null writes an empty table, not the one written before.
            var empty = (DigitalWaveform)tables[2];
            Assert.Empty(empty.GetService<IDigitalWaveformService>().GetData());
            // The empty table also has no transitions property, so nothing from the previous
            // table's extended properties survives.
            Assert.False(empty.ExtendedProperties.Contains("NI.TransitionsToCompressData"));
        }

        [Fact]
        public void ErrorClusters_RoundTrip_WithStatusCodeAndSource()
        {
            var error = new DynamicCluster(new[] { "status", "code", "source" }, new object[] { true, -200279, "DAQmx Read (Analog DBL 1Chan 1Samp).vi" });
            var read = (ICluster)RoundTrip(PFTypes.Error, error);
            // The fields come back in status, code, source order, with the Boolean, the int and
            // the string unchanged.
            Assert.Equal(new object[] { true, -200279, "DAQmx Read (Analog DBL 1Chan 1Samp).vi" }, read.Cast<object>());
            using (var nativeType = Native(PFTypes.Error))
            {
                // The native type made from the error type maps back to PFTypes.Error itself, not
                // just to an equivalent cluster.
                Assert.Equal(PFTypes.Error, _marshal.GetNIType(nativeType));
            }
        }

        [Fact]
        public void Variants_EmptyHoldingANumberOrAClusterAndWithAttributes_RoundTrip()
        {
            var empty = new NIVariant(null, PFTypes.Void);
            var number = new NIVariant(42.5, PFTypes.Double);
            var clusterType = Cluster(("name", PFTypes.String), ("samples", PFTypes.Int32Array1D));
            // The cluster variant holds a string and an int array so that data held by reference
            // is checked inside a variant.
            var cluster = new NIVariant(new DynamicCluster(new[] { "name", "samples" }, new object[] { "t\u00fcr", new[] { 1, 2, 3 } }), clusterType);
            var withAttributes = new NIVariant((short)-7, PFTypes.Int16);
            withAttributes.AddAttribute("unit", new NIVariant("V", PFTypes.String));
            var nested = new NIVariant(true, PFTypes.Boolean);
            nested.AddAttribute("depth", new NIVariant(2u, PFTypes.UInt32));
            // An attribute that has attributes of its own checks nesting two levels deep.
            withAttributes.AddAttribute("inner", nested);
            var onlyAttributes = new NIVariant(null, PFTypes.Void);
            // A void variant with an attribute differs from the plain empty variant and must keep
            // its attribute.
            onlyAttributes.AddAttribute("note", new NIVariant("void data", PFTypes.String));

            // All six values pass through one buffer in this order, so the empty and null writes
            // follow a variant that has attributes.
            var read = RoundTrips(PFTypes.Variant, _marshal, number, cluster, withAttributes, onlyAttributes, empty, null);
            Assert.Equal(number, read[0]);
            // The cluster variant is checked by its inner type and by field values rather than by
            // variant equality.
            Assert.Equal(cluster.InnerType, ((NIVariant)read[1]).InnerType);
            Assert.Equal(new object[] { "t\u00fcr", new[] { 1, 2, 3 } }, ((ICluster)((NIVariant)read[1]).Data).Cast<object>());
            Assert.Equal(withAttributes, read[2]);
            Assert.Equal(onlyAttributes, read[3]);
            // An empty variant (and no variant at all) reads back as the empty value, attributes dropped.
            Assert.Equal(empty, read[4]);
            // Null is read back as a variant, not null, and that variant is empty.
            Assert.True(((NIVariant)read[5]).IsEmptyVariant());
        }

        [Fact]
        public void RefnumsAndTags_RoundTrip_WithTheirNames()
        {
            // Null written after a named tag reads back as a tag with an empty name, not the
            // earlier name.
            Assert.Equal(new object[] { new TagRefnum("Shared Variable 1"), new TagRefnum(string.Empty) },
                RoundTrips(TagRefnumType, _marshal, new TagRefnum("Shared Variable 1"), null));
            Assert.Equal(new TagRefnum("\u00e9tiquette"), RoundTrip(TagRefnumType, new TagRefnum("\u00e9tiquette")));
            // VI and queue refnums keep their numeric value, including the negative value -2.
            Assert.Equal(new Refnum(0x1234), RoundTrip(VIRefnumType, new Refnum(0x1234)));
            Assert.Equal(new Refnum(-2), RoundTrip(QueueRefnumType, new Refnum(-2)));

            using (var tag = Native(TagRefnumType))
            using (var vi = Native(VIRefnumType))
            {
                // The flavors come from the kinds the helper returned for each refnum type.
                Assert.Equal(NativeDataLibrary.RefnumFlavor.GenClassTagRefnumKind, tag.RefnumFlavor);
                Assert.Equal(NativeDataLibrary.RefnumFlavor.LabVIEWObjectRefnumKind, vi.RefnumFlavor);
                Assert.Equal(TagRefnumType, _marshal.GetNIType(tag));
                Assert.Equal(VIRefnumType, _marshal.GetNIType(vi));
            }
        }

        [Fact]
        public void ClassData_AloneAndInAnArray_CrossAsCookiesOfTheirClass()
        {
            // Reports the class name of the data a holder carries; the test passes ClassType for
            // every holder and still expects the actual class of each.
            string ClassName(object holder) => ((IDataValueDisplayProvider)holder).GetDisplayString(ClassType, 200, out bool condensed);
            var parentType = PFTypes.Factory.DefineUserDefinedClass("Shapes.lvlib:Shape.lvclass").CreateType();
            using (var circle = Native(ClassType))
            using (var shape = Native(parentType))
            using (var shapes = Native(parentType.MakeArray(1)))
            {
                // Fresh buffers hold each class's default object, which is what the first reads
                // check.
                IntPtr circleData = _library.AllocateTdrDataBuffer(circle, false), shapeData = _library.AllocateTdrDataBuffer(shape, false);
                IntPtr arrayData = _library.AllocateTdrDataBuffer(shapes, false);
                try
                {
                    // The default object of each class; a circle written where a shape goes stays a circle.
                    var readCircle = _marshal.Read(circleData, circle);
                    Assert.Equal("Shapes.lvlib:Circle.lvclass", ClassName(readCircle));
                    Assert.Equal("Shapes.lvlib:Shape.lvclass", ClassName(_marshal.Read(shapeData, shape)));
                    // The circle read earlier goes into a buffer typed for the parent class, and
                    // reading it back still names Circle.
                    _marshal.Write(shapeData, shape, readCircle);
                    Assert.Equal("Shapes.lvlib:Circle.lvclass", ClassName(_marshal.Read(shapeData, shape)));

                    // The middle element is read from shapeData, which holds the circle written
                    // above, so all three elements are circles.
                    _marshal.Write(arrayData, shapes, new[] { readCircle, _marshal.Read(shapeData, shape), readCircle });
                    var read = ((Array)_marshal.Read(arrayData, shapes)).Cast<object>().Select(ClassName);
                    Assert.Equal(new[] { "Shapes.lvlib:Circle.lvclass", "Shapes.lvlib:Circle.lvclass", "Shapes.lvlib:Circle.lvclass" }, read);
                }
                finally
                {
                    // Each buffer is deflated with the type it was allocated with before it is
                    // freed.
                    foreach (var (type, data) in new[] { (circle, circleData), (shape, shapeData), (shapes, arrayData) })
                    {
                        _library.DeflateNativeData(type, data);
                        _library.DSDisposePointer(data);
                    }
                }
            }
        }

        [Fact]
        public void WritingThroughANativeDataWrapper_GivesTheSameEngineDataAsAPlainValue()
        {
            var waveform = Waveform(new[] { 0.5, -1.5, 2.5 }, 0.125, ("NI.ChannelName", "ai3"));
            var samples = new[,] { { 1, 2 }, { 3, 4 } };
            // Sets a feature switch for the duration of one round trip and clears it in the
            // finally block, so no other test sees it set.
            object ThroughAWrapper(string featureSwitch, NIType type, object value)
            {
                AppContext.SetSwitch(featureSwitch, true);
                try
                {
                    // Created while the switch is set; it is otherwise configured the same as
                    // _marshal.
                    var wrapped = new NativeMarshal(_library, _serializer, _target.LVContext);
                    // A waveform travels as the one element of the wrapped array, an array as the array itself.
                    NativeDataWrapperArrayHelper.Create(value as Array ?? new[] { value }).TryGetWriteLockedDataView(Patience, out IWriteLockedDataView view);
                    using (view)
                    {
                        // The write-locked view is the value written, and disposing it after the
                        // read releases its lock.
                        return RoundTrips(type, wrapped, view)[0];
                    }
                }
                finally
                {
                    AppContext.SetSwitch(featureSwitch, false);
                }
            }
            // Each wrapped path must give the same read-back value as writing the plain value with
            // the switch off.
            Assert.Equal(RoundTrip(PFTypes.DoubleAnalogWaveform, waveform),
                ThroughAWrapper("NationalInstruments.DataValues.NativeDataWrapper.EnableWaveforms", PFTypes.DoubleAnalogWaveform, waveform));
            Assert.Equal(RoundTrip(PFTypes.Int32.MakeArray(2), samples),
                ThroughAWrapper("NationalInstruments.DataValues.NativeDataWrapper.EnableArrays", PFTypes.Int32.MakeArray(2), samples));
        }

        [Fact]
        public void WaveformsAndChartHistories_GoThroughAVIsDataspace()
        {
            var names = new[] { "Signal", "Lines", "Error", "SignalOut", "LinesOut", "ErrorOut", "Strip", "Fresh", "Intensity", "Volume" };
            var clrTypes = new[]
            {
                typeof(AnalogWaveform<double>), typeof(DigitalWaveform), typeof(ICluster), typeof(AnalogWaveform<double>), typeof(DigitalWaveform), typeof(ICluster),
                typeof(HistoryBuffer<double>), typeof(HistoryBuffer<int>), typeof(HistoryBuffer2D<double>), typeof(HistoryBuffer2D<short>),
            };
            // Maps each dataspace name to its index in names, which is also the index of its
            // storage in storages below, so both arrays must stay in the same order.
            var map = names.Select((name, index) => new { name, index }).ToDictionary(item => item.name, item => item.index);
            // One storage per name, created for the CLR type that name's data uses.
            var storages = clrTypes.Select(type => (INativeDataItemStorage)new BasicNativeDataItemStorage(type)).ToArray();
            EngineHost.SetVIFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VIs"));
            var reference = _library.GetVIReference("WaveformCharts.vi", 0, _target.LVContext);
            // The VI is run on the library's main native thread dispatcher, with the name map and
            // storages above.
            var executable = _target.GetOrCreateRuntimeVI(reference, "WaveformCharts.vi", null, map, storages, _library.MainNativeThreadDispatcher);
            var dataspace = (NativeDataspace)executable.Dataspace;
            bool stopped = false;
            // Set from the engine's stop event; the wait below polls this flag.
            executable.ExecutionStopped += (sender, e) => stopped = true;

            var signal = Waveform(new[] { 0.25, 0.5, 0.75 }, 0.001, ("NI.ChannelName", "Dev2/ai1"));
            var lines = Digital(new[,] { { DigitalState.ForceUp, DigitalState.CompareLow } }, new uint[] { 0 }, true);
            var error = new DynamicCluster(new[] { "status", "code", "source" }, new object[] { false, 56, "TCP Read" });
            var strip = new HistoryBuffer<double>(6);
            strip.Append(new[] { -1.0, -2.0 }, 2);
            // Only the inputs and two of the histories are given values; Fresh and Volume start
            // with no value set here.
            dataspace.SetPropertyValue("Signal", signal);
            dataspace.SetPropertyValue("Lines", lines);
            dataspace.SetPropertyValue("Error", error);
            dataspace.SetPropertyValue("Strip", strip);
            var intensity = new HistoryBuffer2D<double>(3);
            intensity.Append(new double[,] { { -1, -2, -3 } }, 1);
            dataspace.SetPropertyValue("Intensity", intensity);

            var changed = new HashSet<string>();
            // Changes may be reported from another thread, so the set is locked for both adding
            // and checking.
            dataspace.PropertyChanged += (sender, e) => { lock (changed) { changed.Add(e.PropertyName); } };
            executable.StartRun();
            Assert.True(EngineHost.WaitUntil(() => stopped, Patience));
            // Waits for every name from SignalOut on (outputs and histories) to report a change;
            // inputs set before the run are not waited on.
            Assert.True(EngineHost.WaitUntil(() => { lock (changed) { return names.Skip(3).All(changed.Contains); } }, Patience));

            Assert.Equal(signal, dataspace.GetPropertyValue("SignalOut"));
            Assert.Equal(lines, dataspace.GetPropertyValue("LinesOut"));
            Assert.Equal(new object[] { false, 56, "TCP Read" }, ((ICluster)dataspace.GetPropertyValue("ErrorOut")).Cast<object>());
            // Into the buffer the item holds, and into buffers the copier makes.
            Assert.Equal(new[] { -1.0, -2.0, 1.5, 2.5, 3.5 }, (HistoryBuffer<double>)dataspace.GetPropertyValue("Strip"));
            // Fresh was never set, so this buffer is one the dataspace made for the run's data.
            Assert.Equal(new[] { -7, 8 }, (HistoryBuffer<int>)dataspace.GetPropertyValue("Fresh"));
            // Capacity 3 with one row given; the run added two rows, filling it.
            Assert.Equal(new double[,] { { -1, -2, -3 }, { 1, 2, 3 }, { 4, 5, 6 } }, Rows((HistoryBuffer2D<double>)dataspace.GetPropertyValue("Intensity")));
            var volume = Rows((HistoryBuffer2D<short>)dataspace.GetPropertyValue("Volume"));
            // Volume comes back with 3 rows of 8, holding 1 to 24 in row order.
            Assert.Equal(new[] { 3, 8 }, new[] { volume.GetLength(0), volume.GetLength(1) });
            Assert.Equal(Enumerable.Range(1, 24).Select(i => (short)i), volume.Cast<short>());
        }

        [Fact]
        public void ChartHistory_ReadIntoAFullBuffer_IsTheEnginesWholeHistoryEachTime()
        {
            EngineHost.SetVIFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VIs"));
            var reference = _library.GetVIReference("WaveformStrip.vi", 0, _target.LVContext);
            var executable = _target.GetOrCreateRuntimeVI(reference, "WaveformStrip.vi", null, new Dictionary<string, int> { { "Strip", 0 } },
                new INativeDataItemStorage[] { new BasicNativeDataItemStorage(typeof(HistoryBuffer<double>)) }, _library.MainNativeThreadDispatcher);
            var dataspace = (NativeDataspace)executable.Dataspace;
            // Full buffer of capacity 4 before the first run.
            var strip = new HistoryBuffer<double>(4);
            strip.Append(new[] { 9.0, 8.0, 7.0, 6.0 }, 4);
            dataspace.SetPropertyValue("Strip", strip);
            int changes = 0;
            dataspace.PropertyChanged += (sender, e) => changes++;
            // Each run adds 1 and 2: 9, 8, 7, 6 becomes 7, 6, 1, 2 and then 1, 2, 1, 2, so every
            // read holds the last four values.
            foreach (var history in new[] { new[] { 7.0, 6.0, 1.0, 2.0 }, new[] { 1.0, 2.0, 1.0, 2.0 } })
            {
                // Only changes after this point count, so the wait does not succeed on a change
                // from the previous run.
                int seen = changes;
                executable.StartRun();
                // Also waits for the VI to be idle, so the next StartRun does not find it still
                // running.
                Assert.True(EngineHost.WaitUntil(() => changes > seen && _library.GetExecutionState(reference) == ExecutionState.viIdle, Patience));
                Assert.Equal(history, (HistoryBuffer<double>)dataspace.GetPropertyValue("Strip"));
            }
        }

        /// <summary>
        /// Copies a 2D history into a Count × Width array, oldest row first as the buffer indexes
        /// it, so it can be compared with a rectangular literal.
        /// </summary>
        private static T[,] Rows<T>(I2DHistoryBuffer<T> buffer)
        {
            var rows = new T[buffer.Count, buffer.Width];
            for (int i = 0; i < buffer.Count; ++i)
            {
                for (int j = 0; j < buffer.Width; ++j)
                {
                    rows[i, j] = buffer[i, j];
                }
            }
            return rows;
        }
    }
}
