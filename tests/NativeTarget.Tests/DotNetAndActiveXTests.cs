/*
 * Checks how the engine keeps managed and COM objects for VIs: .NET objects registered under
 * cookies, the AppDomain a VI reference answers, class references released when an executable type
 * is disposed, buffers copied into engine memory for a flattened type, and ActiveX variants and
 * refnums. The engine tests share the engine fixture's collection and get a fresh target per test.
 * ActiveXVariantTests needs no engine; it checks the variant type mapping tables, display strings
 * and equality of NIActiveXVariant. Engine memory a test asks for is freed in finally blocks, with
 * the data deflated before its pointer is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.NativeTarget.Runtime.Marshaling;
using RunVI;
using Xunit;

namespace NativeTarget.Tests
{
    /// <summary>
    /// In the engine collection, so xUnit runs these tests one at a time with the other engine
    /// tests.
    /// </summary>
    [Collection(EngineCollection.Name)]
    public class DotNetAndActiveXTests : IDisposable
    {
        private readonly NativeRuntimeExecutionLibrary _library;
        private readonly LocalNativeRuntimeExecutionTarget _target = EngineHost.CreateTarget();

        public DotNetAndActiveXTests(EngineFixture engine)
        {
            _library = engine.Library;
        }

        public void Dispose()
        {
            _target.Uninitialize();
        }

        /// <summary>
        /// Full path of a VI in the VIs folder beside the test assembly.
        /// </summary>
        private static ViDefinition Definition(string name) => new ViDefinition(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VIs", name));

        /// <summary>The library's own way back from a cookie (internal: nothing in the library calls it yet).</summary>
        private object ObjectForCookie(NativeLVContext context, DotNetReference reference)
        {
            // Looked up by name as a non-public instance method; if no such method exists,
            // GetMethod returns null.
            var method = typeof(NativeRuntimeExecutionLibrary).GetMethod("GetDotNetObjectForCookie", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                // The cookie is passed as a uint, cast through int, so its bits are kept; for
                // example, a reference of -1 goes as 4294967295.
                return method.Invoke(_library, new object[] { context, (uint)(int)reference });
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the method's own exception, so tests can assert its type, such as
                // InvalidOperationException, rather than the reflection wrapper.
                throw e.InnerException;
            }
        }

        [Fact]
        public void DotNetReference_TheEngineGivesTheRegisteredObjectBackByItsCookieUntilReleased()
        {
            var executable = EngineHost.OpenVI(_target, Definition("DotNetObjects.vi"));
            var first = new object();
            var second = new Uri("http://example.org/");

            DotNetReference firstReference = executable.RegisterDotNetObject(first);
            DotNetReference secondReference = executable.RegisterDotNetObject(second);
            // Two distinct objects get two distinct cookies.
            Assert.NotEqual(firstReference, secondReference);
            // The lookup gives back the very instance that was registered, not an equal one.
            Assert.Same(first, ObjectForCookie(_target.LVContext, firstReference));
            Assert.Same(second, ObjectForCookie(_target.LVContext, secondReference));

            // Another context holds nothing under the cookie; the engine answers no object.
            var other = EngineHost.CreateTarget();
            // The second target is uninitialized in finally, so it does not outlive the test when
            // the assertion fails.
            try
            {
                Assert.Throws<InvalidOperationException>(() => ObjectForCookie(other.LVContext, firstReference));
            }
            finally
            {
                other.Uninitialize();
            }

            // Releasing one cookie removes only that registration; the other still resolves.
            executable.ReleaseDotNetReference(firstReference);
            Assert.Throws<InvalidOperationException>(() => ObjectForCookie(_target.LVContext, firstReference));
            Assert.Same(second, ObjectForCookie(_target.LVContext, secondReference));
            // Released at the end, so no registration outlasts the test's target.
            executable.ReleaseDotNetReference(secondReference);
        }

        [Fact]
        public void AppDomain_TheEngineAnswersTheTargetsAppDomainForItsVIs_AndAVIWithNoneGivesNull()
        {
            var vi = Definition("DotNetObjects.vi");
            // Opening loads the VI into the target's context, so the lookup with clone number 0
            // finds it there.
            EngineHost.OpenVI(_target, vi);
            var viReference = _library.GetVIReference(vi.RuntimeName, 0, _target.LVContext);
            Assert.Same(AppDomain.CurrentDomain, _library.GetVIReferenceAppDomain(viReference));
            // Asked again, the engine answers the IUnknown its context kept.
            Assert.Same(AppDomain.CurrentDomain, _library.GetVIReferenceAppDomain(viReference));

            // A context made on its own rather than through a target: the same VI name gets a
            // different reference in it, and that reference has no AppDomain.
            var bareContext = EngineHost.CreateContext();
            var bareVI = _library.GetVIReference(vi.RuntimeName, 0, bareContext);
            Assert.NotEqual(viReference, bareVI);
            Assert.Null(_library.GetVIReferenceAppDomain(bareVI));
            // Reference 0 also answers null rather than throwing.
            Assert.Null(_library.GetVIReferenceAppDomain((VIReference)0));
        }

        [Fact]
        public void ClassReference_DisposingTheExecutableTypeReleasesTheClassInItsContext()
        {
            var vi = Definition("DotNetObjects.vi");
            EngineHost.OpenVI(_target, vi);
            var loaded = _library.GetVIReference(vi.RuntimeName, 0, _target.LVContext);
            // The type is built directly on the loaded VI's name in the target's context.
            var type = new LocalNativeExecutableType(_target, _library.MainNativeThreadDispatcher, vi.RuntimeName, vi.RuntimeName, _target.LVContext);

            // Disposing logs entry 12 naming the VI, and the same lookup afterwards gives a
            // different reference.
            type.Dispose();
            Assert.Contains(_library.Log.Entries, e => e.Id == 12 && e.Message.EndsWith(vi.RuntimeName + ": class reference released"));
            Assert.NotEqual(loaded, _library.GetVIReference(vi.RuntimeName, 0, _target.LVContext));

            // For a VI that was never loaded, disposing the type does not throw; it logs entry 12
            // saying the VI is not loaded in the context.
            new LocalNativeExecutableType(_target, _library.MainNativeThreadDispatcher, "DotNetNotLoaded.vi", "DotNetNotLoaded.vi", _target.LVContext).Dispose();
            Assert.Contains(_library.Log.Entries, e => e.Id == 12 && e.Message.EndsWith("DotNetNotLoaded.vi: not loaded in the context"));
        }

        [Fact]
        public void NativeBuffer_AValueCopiedToEngineMemoryForAFlattenedTypeComesBack()
        {
            var executable = EngineHost.OpenVI(_target, Definition("DotNetObjects.vi"));
            // The type is passed as base64 of its UTF-8 JSON text; the value below is a string
            // array with a non-ASCII and an empty element.
            string type = Convert.ToBase64String(Encoding.UTF8.GetBytes("\"[*]String\""));
            var value = new[] { "a", "h\u00e9llo", string.Empty };

            IntPtr wrapper = executable.CopyToNativeBuffer(type, value);
            // The wrapper's first field, read as a 64-bit number, must equal IntPtr.Size, and the
            // field at offset IntPtr.Size points to the data buffer.
            IntPtr buffer = Marshal.ReadIntPtr(wrapper, IntPtr.Size);
            try
            {
                Assert.Equal(IntPtr.Size, Marshal.ReadInt64(wrapper));
                // Unflattening the buffer with the same type text must give an equal array.
                Assert.Equal(value, executable.UnflattenToManagedData(type, buffer));
            }
            finally
            {
                // The engine type is rebuilt from the same JSON so the buffer's strings can be
                // deflated; the using statement disposes that type before the two blocks are
                // freed.
                using (var nativeType = _library.UnflattenNativeDataType(_target.LVContext, Encoding.UTF8.GetBytes("\"[*]String\"")))
                {
                    _library.DeflateNativeData(nativeType, buffer);
                }
                _library.DSDisposePointer(buffer);
                _library.DSDisposePointer(wrapper);
            }
        }

        [Fact]
        public void ActiveXVariants_CrossBothWaysThroughTheExternalDataCopiers()
        {
            var serializer = _target.Host.GetSharedExportedValue<IJsonTypeSerialization>();
            // A marshaler of its own rather than the target's, built from the same library,
            // serializer and context.
            var marshal = new NativeMarshal(_library, serializer, _target.LVContext);
            using (var type = NativeDataType.FromNIType(NativeTargetTypes.ActiveXVariant, serializer, _library))
            {
                // The descriptor reports the ActiveXVariant external kind, and the marshaler maps
                // it back to the same NIType.
                Assert.Equal(ExternalDataTypeKind.ActiveXVariant, type.ExternalDataTypeKind());
                Assert.Equal(NativeTargetTypes.ActiveXVariant, marshal.GetNIType(type));
                // The read just below shows that a newly allocated buffer holds the empty variant.
                IntPtr buffer = _library.AllocateTdrDataBuffer(type, false);
                // Stays zero until CopyNativeData succeeds, so finally frees a copy only when one
                // exists.
                IntPtr copy = IntPtr.Zero;
                try
                {
                    Assert.Equal(NIActiveXVariant.EmptyNIActiveXVariant, marshal.Read(buffer, type));
                    // Each value overwrites the previous one in the same buffer and must read back
                    // equal, covering integer, string, floating, boolean, signed byte and
                    // ulong.MaxValue variants.
                    foreach (var value in new[]
                    {
                        new NIActiveXVariant(42, VarEnum.VT_I4), new NIActiveXVariant("h\u00e9llo", VarEnum.VT_BSTR),
                        new NIActiveXVariant(2.5, VarEnum.VT_R8), new NIActiveXVariant(true, VarEnum.VT_BOOL),
                        new NIActiveXVariant((sbyte)-3, VarEnum.VT_I1), new NIActiveXVariant(ulong.MaxValue, VarEnum.VT_UI8),
                    })
                    {
                        marshal.Write(buffer, type, value);
                        Assert.Equal(value, marshal.Read(buffer, type));
                    }

                    // The copy is taken while the buffer holds the last value written,
                    // ulong.MaxValue as VT_UI8.
                    _library.CopyNativeData(type, buffer, out copy);
                    // Writing null resets the original to the empty variant while the copy keeps
                    // its value, so the copy holds its own data.
                    marshal.Write(buffer, type, null);
                    Assert.Equal(NIActiveXVariant.EmptyNIActiveXVariant, marshal.Read(buffer, type));
                    Assert.Equal(new NIActiveXVariant(ulong.MaxValue, VarEnum.VT_UI8), marshal.Read(copy, type));
                }
                finally
                {
                    _library.DeflateNativeData(type, buffer);
                    _library.DSDisposePointer(buffer);
                    if (copy != IntPtr.Zero)
                    {
                        _library.DeflateNativeData(type, copy);
                        _library.DSDisposePointer(copy);
                    }
                }
            }
        }

        [Fact]
        public void ActiveXRefnum_GivesItsPointerBackUntilReleased_AndAnUnknownRefnumThrowsTheEnginesError()
        {
            var control = new object();
            // GetIUnknownForObject adds a COM reference, which finally gives back with
            // Marshal.Release.
            IntPtr iUnknown = Marshal.GetIUnknownForObject(control);
            var serializer = _target.Host.GetSharedExportedValue<IJsonTypeSerialization>();
            try
            {
                // The stand-in keeps no type with a refnum: any type the library makes will do.
                using (var refnumType = NativeDataType.FromNIType(PFTypes.Int32, serializer, _library))
                {
                    int refnum = _library.GetActiveXControlRefnum(iUnknown, refnumType);
                    Assert.NotEqual(0, refnum);
                    // A second call for the same pointer gives a new refnum, so refnums are not
                    // shared per pointer.
                    Assert.NotEqual(refnum, _library.GetActiveXControlRefnum(iUnknown, refnumType));
                    Assert.Equal(iUnknown, _library.GetIUnknownPointerForActiveXRefnum(refnum));
                    // The pointer resolves back to the original managed object.
                    Assert.Same(control, Marshal.GetObjectForIUnknown(_library.GetIUnknownPointerForActiveXRefnum(refnum)));

                    _library.ReleaseActiveXRefnum(refnum);
                    // Once released, the refnum is unknown: the lookup throws mgArgErr, Source
                    // names the failed engine call, and a second release throws as well.
                    var unknown = Assert.Throws<NIErrorException>(() => _library.GetIUnknownPointerForActiveXRefnum(refnum));
                    Assert.Equal((int)MgErr.mgArgErr, unknown.Code);
                    Assert.Equal("Error calling NCGGetIUnknownPointerForActiveXRefnum", unknown.Source);
                    Assert.Throws<NIErrorException>(() => _library.ReleaseActiveXRefnum(refnum));
                    // A zero pointer gets no refnum; the engine's error is raised as an exception.
                    var noPointer = Assert.Throws<NIErrorException>(() => _library.GetActiveXControlRefnum(IntPtr.Zero, refnumType));
                    Assert.Equal("Error calling NCGGetActiveXRefnum", noPointer.Source);
                }
            }
            finally
            {
                Marshal.Release(iUnknown);
            }
        }
    }

    /// <summary>The ActiveX variant helpers and NIActiveXVariant, which need no engine.</summary>
    public class ActiveXVariantTests
    {
        [Fact]
        public void VariantTypes_MapToTheirNITypeAndBackToTheFirstListedVariantTypeOfThatNIType()
        {
            // Each row holds a variant type, its NIType, and the variant type that NIType maps
            // back to. Several variant types share an NIType and come back as one: VT_INT,
            // VT_ERROR and VT_I4 all give Int32, which maps to VT_I4. VT_EMPTY, VT_VOID and
            // VT_NULL give Void, which maps to VT_EMPTY.
            var table = new (VarEnum VariantType, NIType Type, VarEnum Back)[]
            {
                (VarEnum.VT_EMPTY, PFTypes.Void, VarEnum.VT_EMPTY), (VarEnum.VT_VOID, PFTypes.Void, VarEnum.VT_EMPTY),
                (VarEnum.VT_NULL, PFTypes.Void, VarEnum.VT_EMPTY), (VarEnum.VT_BSTR, PFTypes.String, VarEnum.VT_BSTR),
                (VarEnum.VT_I1, PFTypes.Int8, VarEnum.VT_I1), (VarEnum.VT_I2, PFTypes.Int16, VarEnum.VT_I2),
                (VarEnum.VT_I4, PFTypes.Int32, VarEnum.VT_I4), (VarEnum.VT_I8, PFTypes.Int64, VarEnum.VT_I8),
                (VarEnum.VT_INT, PFTypes.Int32, VarEnum.VT_I4), (VarEnum.VT_UI1, PFTypes.UInt8, VarEnum.VT_UI1),
                (VarEnum.VT_UI2, PFTypes.UInt16, VarEnum.VT_UI2), (VarEnum.VT_UI4, PFTypes.UInt32, VarEnum.VT_UI4),
                (VarEnum.VT_UI8, PFTypes.UInt64, VarEnum.VT_UI8), (VarEnum.VT_UINT, PFTypes.UInt32, VarEnum.VT_UI4),
                (VarEnum.VT_R4, PFTypes.Single, VarEnum.VT_R4), (VarEnum.VT_R8, PFTypes.Double, VarEnum.VT_R8),
                (VarEnum.VT_BOOL, PFTypes.Boolean, VarEnum.VT_BOOL), (VarEnum.VT_ERROR, PFTypes.Int32, VarEnum.VT_I4),
                (VarEnum.VT_DISPATCH, NativeTargetTypes.ActiveXIDispatch, VarEnum.VT_DISPATCH),
                (VarEnum.VT_BSTR | VarEnum.VT_ARRAY, PFTypes.StringArray1D, VarEnum.VT_BSTR | VarEnum.VT_ARRAY),
                (VarEnum.VT_I1 | VarEnum.VT_ARRAY, PFTypes.Int8Array1D, VarEnum.VT_I1 | VarEnum.VT_ARRAY),
                (VarEnum.VT_I2 | VarEnum.VT_ARRAY, PFTypes.Int16Array1D, VarEnum.VT_I2 | VarEnum.VT_ARRAY),
                (VarEnum.VT_I4 | VarEnum.VT_ARRAY, PFTypes.Int32Array1D, VarEnum.VT_I4 | VarEnum.VT_ARRAY),
                (VarEnum.VT_I8 | VarEnum.VT_ARRAY, PFTypes.Int64Array1D, VarEnum.VT_I8 | VarEnum.VT_ARRAY),
                (VarEnum.VT_UI1 | VarEnum.VT_ARRAY, PFTypes.UInt8Array1D, VarEnum.VT_UI1 | VarEnum.VT_ARRAY),
                (VarEnum.VT_UI2 | VarEnum.VT_ARRAY, PFTypes.UInt16Array1D, VarEnum.VT_UI2 | VarEnum.VT_ARRAY),
                (VarEnum.VT_UI4 | VarEnum.VT_ARRAY, PFTypes.UInt32Array1D, VarEnum.VT_UI4 | VarEnum.VT_ARRAY),
                (VarEnum.VT_UI8 | VarEnum.VT_ARRAY, PFTypes.UInt64Array1D, VarEnum.VT_UI8 | VarEnum.VT_ARRAY),
                (VarEnum.VT_R4 | VarEnum.VT_ARRAY, PFTypes.SingleArray1D, VarEnum.VT_R4 | VarEnum.VT_ARRAY),
                (VarEnum.VT_R8 | VarEnum.VT_ARRAY, PFTypes.DoubleArray1D, VarEnum.VT_R8 | VarEnum.VT_ARRAY),
                (VarEnum.VT_BOOL | VarEnum.VT_ARRAY, PFTypes.BooleanArray1D, VarEnum.VT_BOOL | VarEnum.VT_ARRAY),
            };
            foreach (var entry in table)
            {
                Assert.Equal(entry.Type, entry.VariantType.GetNITypeForActiveXVariantType());
                Assert.Equal(entry.Back, entry.Type.GetActiveXVariantTypeForNIType());
                // The variant's InnerType follows from its variant type alone, even with a null
                // value.
                Assert.Equal(entry.Type, new NIActiveXVariant(null, entry.VariantType).InnerType);
            }

            // VT_BYREF has no NIType and gives Unset rather than throwing, while ComplexDouble has
            // no variant type and throws.
            Assert.Equal(NIType.Unset, (VarEnum.VT_I4 | VarEnum.VT_BYREF).GetNITypeForActiveXVariantType());
            Assert.Throws<InvalidOperationException>(() => PFTypes.ComplexDouble.GetActiveXVariantTypeForNIType());
        }

        [Fact]
        public void VariantTypesAndValues_DisplayAsTheCodeSays()
        {
            // The flags print as VT_ARRAY first, then VT_BYREF, then the base type, joined by "|".
            Assert.Equal("VT_ARRAY|VT_BYREF|VT_I4", (VarEnum.VT_I4 | VarEnum.VT_BYREF | VarEnum.VT_ARRAY).GetActiveXVariantTypeToDisplay());
            Assert.Equal(VarEnum.VT_ARRAY | VarEnum.VT_I4, ActiveXVariantHelpers.ParseActiveXVariantType("VT_ARRAY|VT_I4"));
            Assert.Equal(VarEnum.VT_R8, ActiveXVariantHelpers.ParseActiveXVariantType("VT_R8"));
            // Text that names no variant type parses to VT_EMPTY rather than throwing.
            Assert.Equal(VarEnum.VT_EMPTY, ActiveXVariantHelpers.ParseActiveXVariantType("none|at all"));

            // GetDisplayString puts a space before the second newline; the ToString result checked
            // below has none.
            Assert.Equal("\nType : VT_I4 \nValue : 42", Display(new NIActiveXVariant(42, VarEnum.VT_I4)));
            Assert.Equal("\nType : VT_ARRAY|VT_I4 \nValue : Array", Display(new NIActiveXVariant(new[] { 1, 2 }, VarEnum.VT_ARRAY | VarEnum.VT_I4)));
            Assert.Equal("\nType : VT_VARIANT \nValue : Variant", Display(new NIActiveXVariant(null, VarEnum.VT_VARIANT)));
            Assert.Equal("\nType : VT_VOID \nValue : Empty", Display(new NIActiveXVariant(null, VarEnum.VT_VOID)));
            Assert.Equal("\nType : VT_BSTR\nValue : text", new NIActiveXVariant("text", VarEnum.VT_BSTR).ToString());

            // Equality and hashing look at array contents: two separate int arrays with equal
            // elements make equal variants and a single HashSet entry.
            Assert.Equal(new NIActiveXVariant(new[] { 1, 2 }, VarEnum.VT_ARRAY | VarEnum.VT_I4), new NIActiveXVariant(new[] { 1, 2 }, VarEnum.VT_ARRAY | VarEnum.VT_I4));
            Assert.Single(new System.Collections.Generic.HashSet<NIActiveXVariant> { new NIActiveXVariant(new[] { 1, 2 }, VarEnum.VT_ARRAY | VarEnum.VT_I4), new NIActiveXVariant(new[] { 1, 2 }, VarEnum.VT_ARRAY | VarEnum.VT_I4) });
            // The same value as VT_I4 and as VT_INT differs, so the variant type counts in
            // equality even where both types map to Int32.
            Assert.NotEqual(new NIActiveXVariant(42, VarEnum.VT_I4), new NIActiveXVariant(42, VarEnum.VT_INT));
            Assert.True(NIActiveXVariant.EmptyNIActiveXVariant == new NIActiveXVariant(null, VarEnum.VT_EMPTY));
        }

        /// <summary>
        /// The display string for the ActiveX variant type, with 100 as the third argument and the
        /// out value discarded.
        /// </summary>
        private static string Display(NIActiveXVariant variant) => variant.GetDisplayString(NativeTargetTypes.ActiveXVariant, 100, out _);
    }
}
