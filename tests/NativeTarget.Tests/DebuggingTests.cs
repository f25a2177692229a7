/*
 * Checks how debugging data crosses from the engine's memory into managed values: probe buffers
 * kept in a ProbeDataTable, wire values read from engine-owned signal records through
 * LocalSignalsDataInfo, and the index structs that name nodes, data items and wires. Engine data
 * is made by writing a managed value into engine memory with the target's marshaler. That memory
 * is then freed as the engine would free it, so any block still counted afterwards belongs to
 * whatever took the data. The memory manager's block counter, loaded from the engine library, lets
 * the probe test see exactly when values are freed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.NativeTarget.Runtime.Marshaling;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using RunVI;
using Xunit;

namespace NativeTarget.Tests
{
    /// <summary>
    /// Debugging data as a host's probe and wire-value support uses it: values the engine produced
    /// in its own memory reach the probe table and the signal values through the target's marshaler.
    /// </summary>
    [Collection(EngineCollection.Name)]
    public class DebuggingTests : IDisposable
    {
        /// <summary>
        /// Cdecl, so the call matches the calling convention of the exported function the delegate
        /// is bound to.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate long LiveBlockCountDelegate();

        /// <summary>How many blocks the engine's memory manager holds.</summary>
        internal static readonly LiveBlockCountDelegate LiveBlocks = EngineHost.Engine.LoadFunction<LiveBlockCountDelegate>("LVStubLiveBlockCount");

        private readonly NativeRuntimeExecutionLibrary _library;
        /// <summary>
        /// A new target for each test instance, uninitialized in Dispose.
        /// </summary>
        private readonly LocalNativeRuntimeExecutionTarget _target = EngineHost.CreateTarget();

        public DebuggingTests(EngineFixture engine)
        {
            _library = engine.Library;
        }

        public void Dispose()
        {
            _target.Uninitialize();
        }

        private NativeMarshal Marshaler => _target.Marshaler;

        /// <summary>
        /// The engine type descriptor for an NIType, made with the marshaler's serializer; the
        /// caller disposes it.
        /// </summary>
        private NativeDataType EngineType(NIType type) => NativeDataType.FromNIType(type, Marshaler.Serializer, _library);

        /// <summary>Data of the type holding the value, in a buffer of the engine's memory manager.</summary>
        private IntPtr EngineData(NativeDataType type, object value) => Marshaler.WriteIntoNativeHandle(type, value);

        /// <summary>
        /// Freeing takes two steps: DeflateNativeData releases the blocks the data refers to, then
        /// the outer pointer itself is disposed.
        /// </summary>
        private void FreeEngineData(NativeDataType type, IntPtr data)
        {
            _library.DeflateNativeData(type, data);
            _library.DSDisposePointer(data);
        }

        /// <summary>
        /// The probe data the engine hands over: the buffer copies the engine's data, which the
        /// engine then frees as its own.
        /// </summary>
        private NativeDataBuffer ProbeBuffer(NativeDataType type, object value)
        {
            // The engine block is freed in finally, even if making the buffer throws. The block
            // counts in the probe test only add up because the buffer keeps its own copy.
            IntPtr data = EngineData(type, value);
            try
            {
                return NativeDataBuffer.CreateNativeDataBuffer(Marshaler, data, type);
            }
            finally
            {
                FreeEngineData(type, data);
            }
        }

        /// <summary>A string flattened as the engine flattens data: its byte count, then its UTF-8 bytes.</summary>
        private static byte[] FlattenedString(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // For example, "ab" gives the four bytes of the count 2, in the machine's byte order,
            // followed by 0x61 and 0x62: six bytes in all.
            return BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray();
        }

        [Fact]
        public void Probes_HoldTheEngineValuesUntilReadClearedOrTheTableIsDisposed()
        {
            using (var text = EngineType(PFTypes.String))
            using (var count = EngineType(PFTypes.Int32))
            {
                // Data other tests left to finalizers is freed first, so that only this test's
                // blocks come and go.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // Baseline for the block counts; every later check is relative to it.
                long before = LiveBlocks();
                // Lower bound for the update times, taken before any probe data arrives.
                DateTime start = DateTime.UtcNow;
                var table = new ProbeDataTable();

                table.OnProbeDataAvailable("wire", ProbeBuffer(text, "first"));
                table.OnProbeDataAvailable("wire", ProbeBuffer(text, "s\u00e9cond"));
                table.OnProbeDataAvailable("count", ProbeBuffer(count, 7));
                // Built from flattened bytes rather than from engine memory, yet it too ends up
                // holding engine blocks, as the count below shows.
                table.OnProbeDataAvailable("flattened", NativeDataBuffer.CreateNativeDataBuffer(FlattenedString("fl\u00e4t"), text, Marshaler));
                // Two strings (each a block, and its handle's master pointer and block) are held;
                // the replaced one is freed and the number is held as a managed value.
                Assert.Equal(before + 6, LiveBlocks());

                // Reading a string probe turns it into a managed string and frees its engine
                // blocks; after both string reads the count is back at the baseline.
                Assert.True(table.GetLatestProbeValue("wire", out object value, out DateTime lastUpdate));
                Assert.Equal("s\u00e9cond", value);
                Assert.InRange(lastUpdate, start, DateTime.UtcNow);
                Assert.True(table.GetLatestProbeValue("flattened", out value, out lastUpdate));
                Assert.Equal("fl\u00e4t", value);
                Assert.InRange(lastUpdate, start, DateTime.UtcNow);
                Assert.Equal(before, LiveBlocks());
                Assert.True(table.GetLatestProbeValue("count", out value, out lastUpdate));
                Assert.Equal(7, value);
                Assert.InRange(lastUpdate, start, DateTime.UtcNow);

                // An unknown name gives false, with null and DateTime.MinValue in the out values.
                Assert.False(table.GetLatestProbeValue("no data", out value, out lastUpdate));
                Assert.Null(value);
                Assert.Equal(DateTime.MinValue, lastUpdate);

                table.ClearProbeValues("count");
                Assert.False(table.GetLatestProbeValue("count", out value, out lastUpdate));

                // An unread string holds its three blocks until the table is disposed, which frees
                // them.
                table.OnProbeDataAvailable("unread", ProbeBuffer(text, "third"));
                Assert.Equal(before + 3, LiveBlocks());
                table.Dispose();
                Assert.Equal(before, LiveBlocks());
            }
        }

        [Fact]
        public unsafe void Signals_GiveEachWireItsEngineValueByIdentifier_AndLeaveTheEngineTypesValid()
        {
            var wires = new[] { ("number wire", "\"F64\"", (object)2.5), ("text wire", "\"String\"", "h\u00e9llo") };
            // sizeof of the managed struct gives the record stride, so record i starts at records
            // + i * recordSize.
            int recordSize = sizeof(SignalDataInfo);
            // The engine's signal records: ids, data and types it owns, in a block of its own.
            IntPtr records = _library.DSNewPointer((UIntPtr)(uint)(recordSize * wires.Length));
            var types = new List<NativeDataType>();
            for (int i = 0; i < wires.Length; ++i)
            {
                var type = _library.CreateNativeDataTypeFromJsonFlatTDR(wires[i].Item2, "");
                // Each type is kept so it can be checked after the reads and disposed at the end.
                types.Add(type);
                // The id is stored NUL-terminated in its own engine block, as a C string.
                byte[] id = Encoding.UTF8.GetBytes(wires[i].Item1 + "\0");
                IntPtr idPointer = _library.DSNewPointer((UIntPtr)(uint)id.Length);
                Marshal.Copy(id, 0, idPointer, id.Length);
                IntPtr record = records + i * recordSize;
                // The fields go at offsets 0, one pointer and two pointers: id, data and type
                // descriptor.
                Marshal.WriteIntPtr(record, idPointer);
                Marshal.WriteIntPtr(record, IntPtr.Size, EngineData(type, wires[i].Item3));
                Marshal.WriteIntPtr(record, 2 * IntPtr.Size, TdrAddress(type.TdrPointer));
            }
            // The records are copied into managed structs by value; the engine blocks they point
            // to stay with the test, which frees them at the end.
            var signals = Enumerable.Range(0, wires.Length).Select(i => ((SignalDataInfo*)records)[i]).ToArray();

            var signalsData = new LocalSignalsDataInfo(signals, Marshaler);

            Assert.Equal(wires.Select(w => w.Item1), ((ISignalsDataInfo)signalsData).WireIdentifiers);
            foreach (var wire in wires)
            {
                Assert.Equal(wire.Item3, signalsData.GetNewWireValue(wire.Item1));
            }
            // An id that no record carries throws ArgumentException.
            Assert.Throws<ArgumentException>(() => signalsData.GetNewWireValue("no such wire"));
            // The types still report their own type codes after the reads, so reading the wires
            // left them usable.
            Assert.Equal(new[] { NativeTypeCode.fD, NativeTypeCode.stringCode }, types.Select(type => type.NativeTypeCode).ToArray());

            // The engine frees its records.
            for (int i = 0; i < types.Count; ++i)
            {
                _library.DSDisposePointer(signals[i].SignalIdPointer);
                FreeEngineData(types[i], signals[i].DataPointer);
                types[i].Dispose();
            }
            // The record block is freed last, after the id, data and type each record points to.
            _library.DSDisposePointer(records);
        }

        /// <summary>
        /// Reads the pointer-sized value at the start of the TdrPointer struct and uses it as the
        /// type descriptor's address for the record's third field.
        /// </summary>
        private static unsafe IntPtr TdrAddress(TdrPointer tdr) => *(IntPtr*)&tdr;

        [Fact]
        public void Indices_AreDictionaryKeysByValue_CompareByValue_AndPrintTheirValueInAnyCulture()
        {
            var debugIndices = new Dictionary<DebugIndex, string> { [new DebugIndex(3)] = "node", [DebugIndex.AllNodes] = "all" };
            var dcoIndices = new Dictionary<DcoIndex, string> { [new DcoIndex(3)] = "item", [DcoIndex.AllDcos] = "all" };
            var signalIndices = new Dictionary<SignalIndex, string> { [new SignalIndex(3)] = "wire", [new SignalIndex(0)] = "first" };
            // DebugIndex(-1) finds the AllNodes entry, and default(SignalIndex) finds the entry
            // made with index 0.
            Assert.Equal(new[] { "node", "all" }, new[] { debugIndices[new DebugIndex(3)], debugIndices[new DebugIndex(-1)] });
            Assert.Equal(new[] { "item", "all" }, new[] { dcoIndices[new DcoIndex(3)], dcoIndices[new DcoIndex(-1)] });
            Assert.Equal(new[] { "wire", "first" }, new[] { signalIndices[new SignalIndex(3)], signalIndices[default(SignalIndex)] });

            Assert.True(new DebugIndex(-1) == DebugIndex.AllNodes && new DebugIndex(3) != DebugIndex.AllNodes);
            Assert.True(new DcoIndex(-1) == DcoIndex.AllDcos && new DcoIndex(3) != new DcoIndex(4));
            Assert.True(new SignalIndex(3) == new SignalIndex(3) && new SignalIndex(3) != new SignalIndex(4));
            // False although the number matches: a boxed int is not an index.
            Assert.False(new SignalIndex(3).Equals((object)3));

            // -1 is valid for DebugIndex and DcoIndex as their "all" value, so -2 is their first
            // rejected value; SignalIndex has no such value and rejects -1.
            Assert.Throws<ArgumentOutOfRangeException>(() => new DebugIndex(-2));
            Assert.Throws<ArgumentOutOfRangeException>(() => new DcoIndex(-2));
            Assert.Throws<ArgumentOutOfRangeException>(() => new SignalIndex(-1));

            var culture = CultureInfo.CurrentCulture;
            var odd = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            // With "~" as the negative sign, -1 would print as "~1" if ToString used the current
            // culture.
            odd.NumberFormat.NegativeSign = "~";
            CultureInfo.CurrentCulture = odd;
            try
            {
                Assert.Equal(new[] { "-1", "-1", "12" }, new[] { DebugIndex.AllNodes.ToString(), DcoIndex.AllDcos.ToString(), new SignalIndex(12).ToString() });
            }
            finally
            {
                // Restored in finally, so later code on this thread sees the original culture even
                // if the assertion fails.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
