/*
 * Wraps the type and native variant pointer returned for an ActiveX variant, and converts the
 * pointed-to variant into a managed object on request. It frees that pointer with FreeCoTaskMem on
 * Dispose, or in the finalizer if Dispose was never called, and Dispose suppresses finalization.
 */
using System;
using System.Runtime.InteropServices;
using NationalInstruments.Core;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
	internal sealed class ActiveXVariantInformation : IDisposable
	{
	    private ActiveXVariantInformationStruct _activeXVariantInformationStruct;

		internal ActiveXVariantInformation(ActiveXVariantInformationStruct activeXVariantInformationStruct)
	    {
	        _activeXVariantInformationStruct = activeXVariantInformationStruct;
	    }

	    ~ActiveXVariantInformation()
		{
		    DisposeActiveXVariantInformationStruct();
		}

        /// <summary>
        /// Gets the ActiveX variant type of the ActiveX variant.
        /// </summary>
        /// <value>
        /// The ActiveX variant type.
        /// </value>
        public VarEnum ActiveXVariantType => _activeXVariantInformationStruct.ActiveXVariantType;

        /// <summary>
        /// Gets the variant data as a clr type.
        /// </summary>
        public object VariantData => GetManagedVariantData();

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup tasks.
        /// </summary>
        public void Dispose()
        {
            DisposeActiveXVariantInformationStruct();
            GC.SuppressFinalize(this);
        }

        private object GetManagedVariantData()
        {
            object variantData = null;
            try
            {
                switch (ActiveXVariantType)
                {
                    // For interface types the object is taken directly from the first data field
                    // of the structure laid over the pointer, rather than through
                    // GetObjectForNativeVariant.
                    case VarEnum.VT_DISPATCH:
                    case VarEnum.VT_UNKNOWN:
                        NativeVariantStructure nativeVariant = (NativeVariantStructure)Marshal.PtrToStructure(_activeXVariantInformationStruct.VariantDataPointer, typeof(NativeVariantStructure));
                        variantData = nativeVariant.Data1;
                        break;
                    // Record variants yield null data.
                    case VarEnum.VT_RECORD:
                        break;
                    default:
                        variantData = Marshal.GetObjectForNativeVariant(_activeXVariantInformationStruct.VariantDataPointer);
                        break;
                }
            }
            catch (Exception ex) when (ExceptionHelper.ShouldExceptionBeCaught(ex))
            {
                // Errors the filter accepts are logged and then rethrown unchanged; others pass
                // through without logging.
                Log.ReportError(1728563103u, ex, "Error");
                throw;
            }
            return variantData;
        }

        private void DisposeActiveXVariantInformationStruct()
        {
            Marshal.FreeCoTaskMem(_activeXVariantInformationStruct.VariantDataPointer);
            // Zeroing the pointer means a later call to this method frees a zero pointer instead
            // of the same block a second time.
            _activeXVariantInformationStruct.VariantDataPointer = IntPtr.Zero;
        }
    }
}
