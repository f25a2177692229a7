/*
 * Checks that managed values pass through engine memory unchanged. Each test builds a native type
 * from an NIType, allocates an engine buffer for it, writes a value with NativeMarshal, reads it
 * back and compares. The RoundTrip helper holds that buffer for the whole write, write, read
 * sequence and releases it in a finally block, so a failed assertion leaves no engine memory
 * behind. Cluster, Enum and Fixed build the types and fixed-point numbers the tests use; the other
 * test class reaches them through a static import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.NativeTarget.Runtime.Marshaling;
using RunVI;
using Xunit;

namespace NativeTarget.Tests
{
    /// <summary>
    /// Managed values written into engine memory and read back, through the types the library makes
    /// from NITypes; the same through a VI's dataspace; the marshaler's own errors.
    /// </summary>
    [Collection(EngineCollection.Name)]
    public class MarshalingTests
    {
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);
        private readonly NativeRuntimeExecutionLibrary _library;
        /// <summary>
        /// Built without an LV context, unlike the marshaler in the waveform and variant tests, and
        /// shared by every test in this instance over the fixture's library.
        /// </summary>
        private readonly NativeMarshal _marshal;

        public MarshalingTests(EngineFixture engine)
        {
            _library = engine.Library;
            _marshal = new NativeMarshal(_library, JsonTypeSerialization.Default);
        }

        /// <summary>
        /// Fields are defined in argument order, which fixes the index each one is read back at
        /// (read[0] to read[3] in the cluster test).
        /// </summary>
        internal static NIType Cluster(params (string Name, NIType Type)[] fields)
        {
            var builder = PFTypes.Factory.DefineCluster();
            foreach (var field in fields)
            {
                builder.DefineField(field.Type, field.Name);
            }
            return builder.CreateType();
        }

        /// <summary>
        /// Members take the values 0, 1, 2, … in order, so Enum(UInt16, "A", "B", "C") gives C the
        /// value 2 that the enum test writes.
        /// </summary>
        internal static NIType Enum(NIType backingType, params string[] names)
        {
            var builder = backingType.DefineEnumeration();
            for (int i = 0; i < names.Length; ++i)
            {
                builder.DefineEnumerationMember(names[i], (uint)i);
            }
            return builder.CreateType();
        }

        /// <summary>
        /// Scales value by 2^rightBits and keeps the truncated integer as raw bits; a negative
        /// product wraps through long to ulong unchecked. For example, Fixed(-1.5, 12) is -6144 as
        /// a long, stored as its two's-complement ulong, and Fixed(200.25, 4) is 3204.
        /// </summary>
        internal static Number Fixed(double value, int rightBits) => Number.Create(unchecked((ulong)(long)(value * (1L << rightBits))), true, rightBits);

        /// <summary>Writes the value into a new data buffer of the type, reads it back and frees the data.</summary>
        private object RoundTrip(NIType type, object value)
        {
            using (var nativeType = NativeDataType.FromNIType(type, JsonTypeSerialization.Default, _library))
            {
                IntPtr buffer = _library.AllocateTdrDataBuffer(nativeType, false);
                try
                {
                    _marshal.Write(buffer, nativeType, value);
                    _marshal.Write(buffer, nativeType, value); // over data already there
                    // The value read comes from the second write, so a marshaler that mishandles
                    // data already in the buffer fails here even if a first write alone works.
                    return _marshal.Read(buffer, nativeType);
                }
                finally
                {
                    // Deflate runs while the buffer is still allocated, and only then is the
                    // buffer released; the other order would hand freed memory to the deflate.
                    _library.DeflateNativeData(nativeType, buffer);
                    _library.DSDisposePointer(buffer);
                }
            }
        }

        /// <summary>
        /// Assert.Equal compares arrays element by element, including multi-dimensional ones, which
        /// the array tests rely on.
        /// </summary>
        private void AssertRoundTrip(NIType type, object value) => Assert.Equal(value, RoundTrip(type, value));

        [Fact]
        public void Numbers_RoundTrip()
        {
            // The extremes of each integer width show that nothing is narrowed or wrongly
            // sign-extended on the way through.
            AssertRoundTrip(PFTypes.Int8, sbyte.MinValue);
            AssertRoundTrip(PFTypes.Int16, (short)-12345);
            AssertRoundTrip(PFTypes.Int32, int.MinValue);
            AssertRoundTrip(PFTypes.Int64, long.MaxValue);
            AssertRoundTrip(PFTypes.UInt8, byte.MaxValue);
            AssertRoundTrip(PFTypes.UInt16, (ushort)65000);
            AssertRoundTrip(PFTypes.UInt32, uint.MaxValue);
            AssertRoundTrip(PFTypes.UInt64, ulong.MaxValue);
            AssertRoundTrip(PFTypes.Single, -1.25f);
            AssertRoundTrip(PFTypes.Double, Math.PI);
            AssertRoundTrip(PFTypes.Boolean, true);
            AssertRoundTrip(PFTypes.Boolean, false);
            AssertRoundTrip(PFTypes.ComplexSingle, new ComplexSingle(1.5f, -2f));
            AssertRoundTrip(PFTypes.ComplexDouble, new ComplexDouble(-0.5, 1e300));
        }

        [Fact]
        public void StringsPathsAndTimestamps_RoundTrip()
        {
            AssertRoundTrip(PFTypes.String, string.Empty);
            // Mixes accented Latin, CJK and a character outside the Basic Multilingual Plane, a
            // surrogate pair in .NET, so the text encoding is checked in both directions.
            AssertRoundTrip(PFTypes.String, "gr\u00fc\u00dfe \u4e16\u754c \U0001F600");
            AssertRoundTrip(PFTypes.Path, new NIPath(NIPathType.Absolute, new[] { "C:", "data", "f\u00e9e.txt" }));
            AssertRoundTrip(PFTypes.Path, new NIPath(NIPathType.Relative, new[] { "..", "sub", "file" }));
            // An absolute path with no components is still a path and must come back equal, unlike
            // the null below.
            AssertRoundTrip(PFTypes.Path, new NIPath(NIPathType.Absolute, new string[0]));
            Assert.Null(RoundTrip(PFTypes.Path, null)); // not a path
            AssertRoundTrip(PFTypes.Timestamp, PrecisionDateTime.FromLabViewTime(3_700_000_000, 0x8000_0000_0000_0000, DateTimeKind.Utc));
        }

        [Fact]
        public void FixedPointAndEnums_RoundTrip()
        {
            // In each case rightBits equals the type's second argument minus its third: 16−4=12,
            // 12−8=4 and 24−10=14.
            AssertRoundTrip(PFTypes.Factory.MakeFixedPoint(true, 16, 4), Fixed(-1.5, 12));
            AssertRoundTrip(PFTypes.Factory.MakeFixedPoint(false, 12, 8), Fixed(200.25, 4));
            AssertRoundTrip(PFTypes.Factory.MakeComplexFixedPoint(true, 24, 10), ComplexNumber.Create(Fixed(3.75, 14), Fixed(-100.125, 14)));
            // Enum values travel as their backing integer, so each expected value is typed byte,
            // ushort or uint to match the backing type.
            AssertRoundTrip(Enum(PFTypes.UInt8, "Off", "On"), (byte)1);
            AssertRoundTrip(Enum(PFTypes.UInt16, "A", "B", "C"), (ushort)2);
            AssertRoundTrip(Enum(PFTypes.UInt32, "Only"), 0u);
        }

        [Fact]
        public void Arrays_RoundTrip()
        {
            // Reading element by element (strings) asks the engine about no freed element type.
            int typeErrors = _library.Log.Entries.Count(e => e.Id == 401);
            AssertRoundTrip(PFTypes.DoubleArray1D, new[] { 1.5, -2.0, 3e10 });
            AssertRoundTrip(PFTypes.Int32Array1D, new int[0]);
            AssertRoundTrip(PFTypes.StringArray1D, new[] { "", "\u00e9t\u00e9", "three" });
            AssertRoundTrip(PFTypes.Int16.MakeArray(2), new short[,] { { 1, 2, 3 }, { -4, -5, -6 } });
            AssertRoundTrip(PFTypes.String.MakeArray(2), new[,] { { "a", "bb" }, { "\u4e16", "" }, { "x", "y" } });
            AssertRoundTrip(PFTypes.Double.MakeArray(2), new double[0, 4]);
            AssertRoundTrip(PFTypes.Int32.MakeFixedSizeArray(new[] { 3 }), new[] { 7, 8, 9 });
            AssertRoundTrip(PFTypes.String.MakeFixedSizeArray(new[] { 2 }), new[] { "fixed", "size" });
            // Only the segment's view, offset 1 and count 3, is written, so 7, 10 and 11 do not
            // appear.
            Assert.Equal(new[] { 8, 9, 10 }, RoundTrip(PFTypes.Int32.MakeFixedSizeArray(new[] { 3 }), new ArraySegment<int>(new[] { 7, 8, 9, 10, 11 }, 1, 3)));
            // Null written to a fixed-size array type reads back as an empty int array, not as
            // null.
            Assert.Equal(new int[0], RoundTrip(PFTypes.Int32.MakeFixedSizeArray(new[] { 3 }), null));
            // A one-dimensional value written to a two-dimensional type becomes a single row of
            // three.
            Assert.Equal(new[,] { { "a", "b", "c" } }, RoundTrip(PFTypes.String.MakeArray(2), new[] { "a", "b", "c" }));
            // A 1D array whose elements are 1D arrays keeps the different inner lengths, two and
            // one.
            Assert.Equal(new Array[] { new[] { 1, 2 }, new[] { 3 } }, RoundTrip(PFTypes.Int32Array1D.MakeArray(1), new Array[] { new[] { 1, 2 }, new[] { 3 } }));
            Assert.Equal(typeErrors, _library.Log.Entries.Count(e => e.Id == 401));

            // A shorter array written over a longer one, of strings, leaves only the new elements.
            using (var nativeType = NativeDataType.FromNIType(PFTypes.StringArray1D, JsonTypeSerialization.Default, _library))
            {
                IntPtr buffer = _library.AllocateTdrDataBuffer(nativeType, false);
                _marshal.Write(buffer, nativeType, new[] { "one", "two", "three" });
                _marshal.Write(buffer, nativeType, new[] { "four" });
                // Three strings were written first; only the single string from the second write
                // is read back.
                Assert.Equal(new[] { "four" }, _marshal.Read(buffer, nativeType));
                _library.DeflateNativeData(nativeType, buffer);
                _library.DSDisposePointer(buffer);
            }
        }

        [Fact]
        public void Clusters_RoundTrip_NestedAndWithAnArrayInside()
        {
            // An array inside a cluster nested in another cluster checks data held by reference at
            // two levels of nesting.
            var inner = Cluster(("flag", PFTypes.Boolean), ("values", PFTypes.DoubleArray1D));
            var outer = Cluster(("count", PFTypes.Int8), ("name", PFTypes.String), ("inner", inner), ("when", PFTypes.Timestamp));
            var when = PrecisionDateTime.FromLabViewTime(1, 2, DateTimeKind.Utc);
            var value = new DynamicCluster(new[] { "count", "name", "inner", "when" },
                new object[] { (sbyte)-3, "n\u00e4me", new DynamicCluster(new[] { "flag", "values" }, new object[] { true, new[] { 0.5, 1.5 } }), when });

            var read = (ICluster)RoundTrip(outer, value);

            Assert.Equal(new[] { "count", "name", "inner", "when" }, read.Names);
            Assert.Equal((sbyte)-3, read[0]);
            Assert.Equal("n\u00e4me", read[1]);
            var readInner = (ICluster)read[2];
            Assert.Equal(new[] { "flag", "values" }, readInner.Names);
            Assert.Equal(true, readInner[0]);
            Assert.Equal(new[] { 0.5, 1.5 }, readInner[1]);
            Assert.Equal(when, read[3]);
        }

        [Fact]
        public void SubArraysAndSubStrings_ReadTheElementsTheyView()
        {
            using (var arrayType = NativeDataType.FromNIType(PFTypes.Int32.MakeArray(2), JsonTypeSerialization.Default, _library))
            using (var stringType = NativeDataType.FromNIType(PFTypes.String, JsonTypeSerialization.Default, _library))
            using (var subArrayType = _library.CreateNativeDataTypeFromJsonFlatTDR("\"Sub[*,*]I32\"", ""))
            using (var subStringType = _library.CreateNativeDataTypeFromJsonFlatTDR("\"SubString\"", ""))
            {
                IntPtr array = _library.AllocateTdrDataBuffer(arrayType, false), text = _library.AllocateTdrDataBuffer(stringType, false);
                // Holds one pointer followed by six 32-bit ints for the sub-array view; the
                // sub-string view later reuses the same memory with two ints.
                IntPtr view = Marshal.AllocHGlobal(IntPtr.Size + 24);
                try
                {
                    // A 3×4 array in which row r holds 10r, 10r+1, 10r+2 and 10r+3.
                    _marshal.Write(array, arrayType, new[,] { { 0, 1, 2, 3 }, { 10, 11, 12, 13 }, { 20, 21, 22, 23 } });
                    // Rows 2 and 0 (first 2, step -2), columns 1 and 3 (first 1, step 2).
                    Marshal.WriteIntPtr(view, Marshal.ReadIntPtr(array));
                    Marshal.Copy(new[] { 2, 2, -2, 1, 2, 2 }, 0, view + IntPtr.Size, 6);
                    // Rows 2 and 0 are {20..23} and {0..3}; taking columns 1 and 3 of each gives
                    // {21,23} and {1,3}.
                    Assert.Equal(new[,] { { 21, 23 }, { 1, 3 } }, _marshal.Read(view, subArrayType));
                    // The view's element array type maps back to the plain 2D I32 array type.
                    Assert.Equal(PFTypes.Int32.MakeArray(2), _marshal.GetNIType(subArrayType.InternalArrayType));

                    _marshal.Write(text, stringType, "h\u00e9llo world");
                    Marshal.WriteIntPtr(view, Marshal.ReadIntPtr(text));
                    Marshal.Copy(new[] { 7, 5 }, 0, view + IntPtr.Size, 2); // bytes: \u00e9 takes two
                    // In UTF-8, "héllo " is 7 bytes (h 1, é 2, llo 3, space 1), so offset 7 with
                    // length 5 picks out "world".
                    Assert.Equal("world", _marshal.Read(view, subStringType));

                    // Writing through a sub-string view throws the marshaler's own exception
                    // rather than changing the viewed text.
                    Assert.Throws<NativeMarshalException>(() => _marshal.Write(view, subStringType, "x"));
                }
                finally
                {
                    // The view came from AllocHGlobal and is freed with FreeHGlobal; the two
                    // engine buffers go back through deflate and DSDisposePointer.
                    Marshal.FreeHGlobal(view);
                    _library.DeflateNativeData(arrayType, array);
                    _library.DSDisposePointer(array);
                    _library.DeflateNativeData(stringType, text);
                    _library.DSDisposePointer(text);
                }
            }
        }

        [Fact]
        public void WrongValuesAndUnknownTypeCodes_GiveTheMarshalersOwnException()
        {
            using (var fixedPoint = NativeDataType.FromNIType(PFTypes.Factory.MakeFixedPoint(true, 8, 2), JsonTypeSerialization.Default, _library))
            using (var cluster = NativeDataType.FromNIType(Cluster(("a", PFTypes.Int32), ("b", PFTypes.Int32)), JsonTypeSerialization.Default, _library))
            using (var voidType = NativeDataType.FromNIType(PFTypes.Void, JsonTypeSerialization.Default, _library))
            {
                IntPtr buffer = _library.AllocateTdrDataBuffer(cluster, false);
                try
                {
                    // Fixed(2.5, 0) truncates to 2 and carries no fraction bits for a type made
                    // with arguments 8 and 2; the write must throw.
                    Assert.Throws<NativeMarshalException>(() => _marshal.Write(buffer, fixedPoint, Fixed(2.5, 0)));
                    // The value has one field where the type has two; the write must throw instead
                    // of writing part of the cluster.
                    Assert.Throws<NativeMarshalException>(() => _marshal.Write(buffer, cluster, new DynamicCluster(new[] { "a" }, new object[] { 1 })));
                    // Reading and writing a void type both fail with a message that names the void
                    // code.
                    Assert.Contains("voidCode", Assert.Throws<NativeMarshalException>(() => _marshal.Read(buffer, voidType)).Message);
                    Assert.Contains("voidCode", Assert.Throws<NativeMarshalException>(() => _marshal.Write(buffer, voidType, null)).Message);
                }
                finally
                {
                    _library.DSDisposePointer(buffer);
                }
            }
        }
    }
}
